/*
 * Static entry points that create vectors on OperationContext.Default, plus a few extension
 * helpers. Dense vectors are ArrayVectors. Block vectors are BlockVectors over given or freshly
 * made array blocks, and constant and identity vectors compute their elements instead of storing
 * them. Set copies by scaling the source by 1 into the target, and the L2 norms take the square
 * root of a vector's scalar product with itself.
 */
using WELSATRO.Analysis.Common.Math.Operations;
using PeterO.Numbers;
using ZetaModelChecker.TemporalLogics.Common.ExpressionTree;
using System;

namespace WELSATRO.Analysis.Common.Math.Vector {
	public static class Vectors {
		/// <summary>
		/// Scale runs on the source vector's context; when target and source are the same object
		/// nothing is done, since a copy onto itself changes nothing.
		/// </summary>
		public static IVector<T> Set<T>(this IVector<T> targetVector, IVector<T> sourceVector) {
			if (!ReferenceEquals(targetVector, sourceVector))
				sourceVector.Scale(1, targetVector);
			return targetVector;
		}

		/// <summary>
		/// A separate block overload, so callers holding block vectors get an IBlockVector back.
		/// </summary>
		public static IBlockVector<T> Set<T>(this IBlockVector<T> targetVector, IBlockVector<T> sourceVector) {
			if (!ReferenceEquals(targetVector, sourceVector))
				sourceVector.Scale(1, targetVector);
			return targetVector;
		}

		/// <summary>
		/// Square root of x·x, e.g. the vector (3, 4) gives sqrt(25) = 5.
		/// </summary>
		public static double L2Norm(this IVector<double> vector) {
			return System.Math.Sqrt(vector.ScalarProduct(vector));
		}

		/// <summary>
		/// The EContext sets the precision and rounding of the square root.
		/// </summary>
		public static EFloat L2Norm(this IVector<EFloat> vector, EContext context) {
			return vector.ScalarProduct(vector).Sqrt(context);
		}

		public static IVector<double> NewDoubleArray(long length) {
			return new ArrayVector<double>(OperationContext.Default, length);
		}

		/// <summary>
		/// Elements start as default(T), such as 0 for double or null for reference types.
		/// </summary>
		public static IVector<T> NewArray<T>(long length) {
			return new ArrayVector<T>(OperationContext.Default, length);
		}

		public static IVector<T> NewArray<T>(long length, T initialValues) {
			var vector = new ArrayVector<T>(OperationContext.Default, length);
			for (var i = 0L; i < vector.Length; i++)
				vector[i] = initialValues;
			return vector;
		}

		/// <summary>
		/// Builds the same ArrayVector as NewArray&lt;T&gt;(length).
		/// </summary>
		public static IVector<T> NewDumbArray<T>(long length) {
			return new ArrayVector<T>(OperationContext.Default, length);
		}

		public static IDisposableVector<double> NewDisposableDoubleVector(long length) {
			return new DisposableArray<double>(OperationContext.Default, length);
		}

		/// <summary>
		/// Only double and EFloat, both backed by an array, are supported; every other type throws.
		/// </summary>
		public static IDisposableVector<T> NewDisposableVector<T>(long length) {
			// The branch is picked by comparing typeof(T). The casts hold because the
			// DisposableArray for that element type implements IDisposableVector of the same type.
			if (typeof(T) == typeof(double))
				return (IDisposableVector<T>)NewDisposableDoubleVector(length);
			if (typeof(T) == typeof(EFloat))
				return (IDisposableVector<T>)new DisposableArray<EFloat>(OperationContext.Default, length);

			throw new NotSupportedException();
		}

		public static IVector<double> NewFromDoubleArray(params double[] elements) {
			return new ArrayVector<double>(OperationContext.Default, elements);
		}

		/// <summary>
		/// The elements array is copied by ArrayVector, so the caller may reuse it afterwards.
		/// </summary>
		public static IVector<T> NewFromArray<T>(params T[] elements) {
			return new ArrayVector<T>(OperationContext.Default, elements);
		}

		/// <summary>
		/// Each block is a zero-initialised array of the requested length, and the blocks are then
		/// joined by a BlockVector.
		/// </summary>
		public static IBlockVector<T> NewFromBlocks<T>(long[] blockLengths) {
			var blocks = new IVector<T>[blockLengths.Length];
			for (var i = 0L; i < blocks.Length; i++)
				blocks[i] = Vectors.NewArray<T>(blockLengths[i]);

			return Vectors.NewFromBlocks(blocks);
		}

		/// <summary>
		/// Each inner array is copied into its own ArrayVector block.
		/// </summary>
		public static IBlockVector<T> NewFromArrayBlocks<T>(T[][] blocks) {
			var newBlocks = new IVector<T>[blocks.LongLength];
			for (var i = 0L; i < newBlocks.Length; i++)
				newBlocks[i] = NewFromArray(blocks[i]);

			return NewFromBlocks(newBlocks);
		}

		/// <summary>
		/// BlockVector stores the passed array without copying, so writes to these block vectors
		/// show in the result. Calling this with no blocks throws, because BlockVector reads the
		/// last prefix-sum entry.
		/// </summary>
		public static IBlockVector<T> NewFromBlocks<T>(params IVector<T>[] blocks) {
			return new BlockVector<T>(OperationContext.Default, blocks);
		}

		public static IVector<T> Constant<T>(long length, T value) {
			return new ConstantVector<T>(OperationContext.Default, length, value);
		}

		public static IVector<double> Identity(long length, long nonzeroIndex = 0) {
			return new IdentityVector(OperationContext.Default, length, nonzeroIndex);
		}

		public static IVector<EFloat> IdentityOfHighPrecision(long length, long nonzeroIndex = 0) {
			return new IdentityVectorOfHighPrecision(OperationContext.Default, length, nonzeroIndex);
		}
		
		public static IVector<Expression> IdentityOfExpression(long length, long nonzeroIndex, Expression one, Expression zero) {
			return new IdentityVectorOfExpression(OperationContext.Default, length, nonzeroIndex, one, zero);
		}
	}
}
