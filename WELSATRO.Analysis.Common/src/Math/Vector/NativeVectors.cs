using System;
using WELSATRO.Analysis.Common.Math.Operations;
using PeterO.Numbers;

namespace WELSATRO.Analysis.Common.Math.Vector {
	/// <summary>
	/// An array-backed vector that meets the disposable interface. Dispose does nothing because the
	/// managed array is reclaimed by the garbage collector.
	/// </summary>
	internal class DisposableArray<T> : ArrayVector<T>, IDisposableVector<T> {
		public DisposableArray(OperationContext operationContext, long length)
			: base(operationContext, length) {
		}

		public DisposableArray(OperationContext operationContext, T[] elements)
			: base(operationContext, elements) {
		}

		public void Dispose() { }

		/// <summary>
		/// The public Clone throws, so copies are only made through the IDisposableVector Clone,
		/// which returns a type the caller must dispose.
		/// </summary>
		public override IVector<T> Clone() {
			throw new NotSupportedException("Cloning disposable vectors is dangerous");
		}

		IDisposableVector<T> IDisposableVector<T>.Clone() {
			return new DisposableArray<T>(OperationContext, CloneArray());
		}
	}

#if NATIVE_STORAGE // The unmanaged halves of this partial class were never shipped (see README.md).
	internal partial class NativeVectorOfDouble : AbstractVector<double>, IDisposableVector<double>, INativeVector<double> {
		unsafe private double* buffer;

		private readonly long length;

		public override long Length { get { return length; } }

		IDisposableVector<double> IDisposableVector<double>.Clone() {
			// The copy is a new native buffer filled through Set.
			var newVector = new NativeVectorOfDouble(OperationContext, length);
			newVector.Set(this);
			return newVector;
		}

		public override IVector<double> Clone() {
			throw new NotSupportedException("Cloning disposable vectors is dangerous");
		}

		/// <summary>
		/// After an explicit Dispose the finalizer is suppressed, so the release runs only once.
		/// </summary>
		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// A fallback for when Dispose was never called.
		/// </summary>
		~NativeVectorOfDouble() {
			Dispose(false);
		}

		/// <summary>
		/// Returns the raw address as a long. The stride is always 1 because the buffer is
		/// contiguous.
		/// </summary>
		public unsafe long GetPointer(out long outLength, out long stride) {
			outLength = length;
			stride = 1;
			return (long) buffer;
		}

		/// <summary>
		/// Views of a native vector are native wrappers, so they expose a pointer as well.
		/// </summary>
		public override IVector<double> GetPartial(long startIndex, long partialLength, long stride = 1) =>
			new NativePartialVectorWrapperOfDouble(OperationContext, this, startIndex, partialLength, stride);

		public override IFlexiblePartialVector<double> GetFlexiblePartial(long startIndex, long partialLength, long stride = 1) =>
			new FlexibleNativePartialVectorWrapperOfDouble(OperationContext, this, startIndex, partialLength, stride);
	}
#endif
}
