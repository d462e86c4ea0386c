/*
 * Keeps the elements in one managed array owned by the vector. The elements constructor copies the
 * input, so later changes to the caller's array do not show through. Clone returns another
 * ArrayVector directly instead of going through Set.
 */
using System;
using WELSATRO.Analysis.Common.Math.Operations;

namespace WELSATRO.Analysis.Common.Math.Vector {

	// this is basically just a dumb wrapper around T[]
	internal class ArrayVector<T> : AbstractVector<T> {
		private readonly T[] array;

		public ArrayVector(OperationContext operationContext, long length)
			: base(operationContext) {
			array = new T[length];
		}

		public ArrayVector(OperationContext operationContext, T[] elements)
			: base(operationContext) {
			// A shallow copy: reference-type elements stay shared with the caller's array.
			array = (T[]) elements.Clone();
		}

		public sealed override long Length => array.Length;

		public override T this[long index] {
			get { return array[index]; }
			set { array[index] = value; }
		}

		public override IVector<T> Clone() {
			return new ArrayVector<T>(OperationContext, CloneArray());
		}

		/// <summary>
		/// Protected so subclasses such as DisposableArray can build their own copies from the same
		/// data.
		/// </summary>
		protected T[] CloneArray() {
			var newArray = new T[array.Length];
			Array.Copy(array, newArray, array.Length);
			return newArray;
		}
	}
}
