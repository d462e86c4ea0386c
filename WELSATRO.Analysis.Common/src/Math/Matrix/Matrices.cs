/*
 * Provides the entry points for building matrices and for copying their contents. Most factories
 * test typeof(T) at run time and construct a class made for double, EFloat or Expression, casting
 * through object so the generic return type compiles. Element types a factory does not handle
 * throw NotSupportedException. Expression results choose their zero or constant provider by
 * whether Precision.Context is null. Factories without a context argument use
 * OperationContext.Default.
 */
using System;
using System.Collections.Generic;
using WELSATRO.Analysis.Common.Math.Operations;
using WELSATRO.Analysis.Common.Math.Operations.Marker;
using WELSATRO.Analysis.Common.Math.Vector;
using PeterO.Numbers;
using ZetaModelChecker.TemporalLogics.Arithmetic;
using ZetaModelChecker.TemporalLogics.Arithmetic.ExpressionTree;
using ZetaModelChecker.TemporalLogics.Common.ExpressionTree;
using Expression = ZetaModelChecker.TemporalLogics.Common.ExpressionTree.Expression;

namespace WELSATRO.Analysis.Common.Math.Matrix
{
    public static class Matrices
    {
        #region copy and convert operations

        public static IMatrix<T> Set<T>(this IMatrix<T> targetMatrix, IMatrix<T> sourceMatrix)
        {
            // The copy asks the source to scale itself by 1 into the target. Nothing is done when
            // both are the same object, and the target is returned for chaining.
            if (!ReferenceEquals(targetMatrix, sourceMatrix))
            {
                sourceMatrix.Scale(1, targetMatrix);
            }
            return targetMatrix;
        }

        public static IBlockMatrix<T> Set<T>(this IBlockMatrix<T> targetMatrix, IBlockMatrix<T> sourceMatrix)
        {
            // Same as the general Set, but typed for block matrices so the result keeps its
            // IBlockMatrix type.
            if (!ReferenceEquals(targetMatrix, sourceMatrix))
            {
                sourceMatrix.Scale(1, targetMatrix);
            }
            return targetMatrix;
        }

        /// <summary>Creates a general matrix where every element is explicitly stated.</summary>
        public static IMatrix<double> ToExplicit(this IMatrix<double> matrix)
        {
            // For an IMatrix<double>, overload resolution picks this over the generic overload.
            // Both copy cell by cell through the indexers into a new ArrayMatrix, reading Rows
            // times Columns elements.
            var newMatrix = NewGeneralMatrix<double>(matrix.Rows, matrix.Columns);
            for (long i = 0; i < matrix.Rows; i++)
            {
                for (long j = 0; j < matrix.Columns; j++)
                {
                    newMatrix[i, j] = matrix[i, j];
                }
            }
            return newMatrix;
        }

        /// <summary>Creates a general matrix where every element is explicitly stated.</summary>
        public static IMatrix<T> ToExplicit<T>(this IMatrix<T> matrix)
        {
            // Works for any T because it only reads and writes through the indexers; each cell of
            // the source is read once.
            var newMatrix = NewGeneralMatrix<T>(matrix.Rows, matrix.Columns);
            for (long i = 0; i < matrix.Rows; i++)
            {
                for (long j = 0; j < matrix.Columns; j++)
                {
                    newMatrix[i, j] = matrix[i, j];
                }
            }
            return newMatrix;
        }

        public static ISparseMatrix<double> ToSparse(this IKroneckerMatrix<double> kronecker, int termNumber)
        {
            return null;
        }

        /// <summary>
        /// Writes into a target given by the caller instead of allocating one. The loops run over
        /// the source's size, so the target needs at least as many rows and columns.
        /// </summary>
        public static IMatrix<double> ToExplicit(this IMatrix<double> matrix, IMatrix<double> target)
        {
            for (long i = 0; i < matrix.Rows; i++)
            {
                for (long j = 0; j < matrix.Columns; j++)
                {
                    target[i, j] = matrix[i, j];
                }
            }
            return target;
        }

        /// <summary>
        /// EFloat version of the copy into a given target, with the same size requirement.
        /// </summary>
        public static IMatrix<EFloat> ToExplicit(this IMatrix<EFloat> matrix, IMatrix<EFloat> target)
        {
            for (long i = 0; i < matrix.Rows; i++)
            {
                for (long j = 0; j < matrix.Columns; j++)
                {
                    target[i, j] = matrix[i, j];
                }
            }
            return target;
        }

        #endregion copy and convert operations

        #region creational methods

        /// <summary>Creates a general matrix with the specified size.</summary>
        public static IMatrix<T> NewGeneralMatrix<T>(long rowLength, long columnLength)
        {
            // Backed by ArrayMatrix in the default context; no values are written here.
            return new ArrayMatrix<T>(OperationContext.Default, rowLength, columnLength);
        }

        public static IMatrix<T> NewGeneralMatrix<T>(long rowLength, long columnLength, T initialValue)
        {
            var array = new ArrayMatrix<T>(OperationContext.Default, rowLength, columnLength);
            for (int i = 0; i < array.Rows; i++)
            {
                for (int j = 0; j < array.Columns; j++)
                {
                    // Writes initialValue into every cell; for a reference type, each cell
                    // receives the same reference.
                    array[i, j] = initialValue;
                }
            }
            return array;
        }

        public static IMatrix<double> NewFromDoubleArray(double[,] elements)
        {
            return new ArrayMatrix<double>(OperationContext.Default,elements);
        }

        public static IBlockMatrix<T> FromBlocks<T>(IMatrix<T>[,] blocks)
        {
            return new BlockMatrix<T>(OperationContext.Default, blocks);
        }

        public static IWeightedMatrix<T> WithWeight<T>(this IMatrix<T> matrix, double weight = 1)
        {
            // The default weight of 1 is the value that LinearCombinationMatrix's diagonal
            // shortcuts test for.
            return new WeightedMatrix<T>(matrix, weight);
        }

        public static ILinearCombinationMatrix<T> LinearCombination<T>(long rows, long columns)
        {
            // Starts with no terms; terms can be added later through the combination's Terms list.
            return LinearCombination<T>(rows, columns, new IWeightedMatrix<T>[0], OperationContext.Default);
        }

        public static ILinearCombinationMatrix<T> LinearCombination<T>(long rows, long columns, IEnumerable<IWeightedMatrix<T>> matrices)
        {
            return LinearCombination(rows, columns, matrices, OperationContext.Default);
        }

        /// <summary>
        /// Params form, e.g. LinearCombination&lt;double&gt;(3, 3, a.WithWeight(2),
        /// b.WithWeight(-1)) builds 2a - b.
        /// </summary>
        public static ILinearCombinationMatrix<T> LinearCombination<T>(long rows, long columns, params IWeightedMatrix<T>[] matrices)
        {
            return LinearCombination(rows, columns, matrices, OperationContext.Default);
        }

        public static ILinearCombinationMatrix<T> LinearCombination<T>(long rows, long columns, IEnumerable<IWeightedMatrix<T>> matrices, OperationContext operationContext)
        {
            // Dispatch by element type. Each branch casts both the argument sequence and the
            // result through the concrete type, which succeeds because T was just checked.
            if (typeof (T) == typeof (double))
            {
                return (ILinearCombinationMatrix<T>)(object)new DoubleLinearCombinationMatrix(operationContext, rows, columns, (IEnumerable<IWeightedMatrix<double>>)matrices);
            }

            if (typeof (T) == typeof (Expression))
            {
                // Expression terms get ConstantProvider.Double when Precision.Context is null, and
                // ConstantProvider.HighPrecision otherwise.
                return (ILinearCombinationMatrix<T>)(object)new LinearCombinationMatrixOfExpression(operationContext, rows, columns, (IEnumerable<IWeightedMatrix<Expression>>)matrices, Precision.Context == null ? ConstantProvider.Double : ConstantProvider.HighPrecision);
            }
            if (typeof (T) == typeof (EFloat))
            {
                return (ILinearCombinationMatrix<T>)(object)new HighPrecisionLinearCombinationMatrix(operationContext, rows, columns, (IEnumerable<IWeightedMatrix<EFloat>>)matrices);
            }
            
            // Any other element type, e.g. int, has no combination class here.
            throw new NotSupportedException();
        }

        public static IMatrix<T> PartialMaskWrapper<T>(OperationContext operationContext, AbstractMatrix<T> matrix, PartialMask mask)
        {
            // EFloat and Expression wrappers are given an explicit zero value; other types use the
            // constructor without one.
            if (typeof (T) == typeof (EFloat))
            {
                return (IMatrix<T>)(object)new PartialMaskWrapper<EFloat>(operationContext, (AbstractMatrix<EFloat>)(object)matrix, mask, EFloat.Zero);
            }
            if (typeof(T) == typeof (Expression))
            {
                // Same zero choice as Null: ConstantZero without a precision context,
                // ConstantBigZero with one.
                return (IMatrix<T>)(object)new PartialMaskWrapper<Expression>(operationContext, (AbstractMatrix<Expression>)(object)matrix, mask, Precision.Context == null ? ConstantZero.Instance : (Expression)ConstantBigZero.Instance);
            }

            return (new PartialMaskWrapper<T>(operationContext, matrix, mask));
        }

        #region kronecker matrix

        /// <summary>
        /// One overload per element type, chosen at compile time from the factors' element type.
        /// </summary>
        public static IKroneckerMatrix<double> KroneckerProduct(IEnumerable<IMatrix<double>> factors)
        {
            return new KroneckerMatrixOfDouble(OperationContext.Default, factors);
        }

        public static IKroneckerMatrix<EFloat> KroneckerProduct(IEnumerable<IMatrix<EFloat>> factors)
        {
            return new KroneckerMatrixOfHighPrecision(OperationContext.Default, factors);
        }


        #endregion

        #region sparse matrix

        public static ISparseMatrix<T> NewSparseMatrix<T>(long rows, long columns)
        {
            // double uses the generic SparseMatrix, EFloat has its own class, and anything else
            // throws.
            if (typeof (T) == typeof (double))
            {
                return (ISparseMatrix<T>)(object)new SparseMatrix<double>(OperationContext.Default, rows, columns);
            }
            if (typeof (T) == typeof (EFloat))
            {
                return (ISparseMatrix<T>)(object)new SparseMatrixOfHighPrecision(OperationContext.Default, rows, columns);
            }
            throw new NotSupportedException();
        }

        public static IDisposeableSparseMatrix<T> NewDisposeableSparseMatrix<T>(long rows, long columns)
        {
            // Only double is handled; other element types throw NotSupportedException.
            if (typeof(T) == typeof(double))
            {
                return (IDisposeableSparseMatrix<T>)(object)new DisposableSparseMatrixOfDouble(OperationContext.Default, rows, columns);
            }
            throw new NotSupportedException();
        }

        #endregion

        #region diagonal matrix

        public static IMatrix<T> Diagonal<T>(IVector<T> diagonal)
        {
            // Uses OperationContext.Default; the overload below accepts a context.
            return Diagonal<T>(OperationContext.Default, diagonal);
        }

        public static IMatrix<T> Diagonal<T>(OperationContext context, IVector<T> diagonal)
        {
            // double uses the generic DiagonalMatrix, EFloat uses DiagonalMatrixOfHighPrecision,
            // and other types throw.
            if (typeof(T) == typeof(double))
            {
                return (IMatrix<T>)(object)new DiagonalMatrix<double>(context, (IVector<double>)(object)diagonal);
            }
            if (typeof(T) == typeof(EFloat))
            {
                return (IMatrix<T>)(object)new DiagonalMatrixOfHighPrecision(context, (IVector<EFloat>)(object)diagonal);
            }

            throw new NotSupportedException();
        }
        #endregion

        #region solver

        public static IMatrix<T> Identity<T>(long size)
        {
            // Square, size by size, with one class each for double, Expression and EFloat; other
            // types throw.
            if (typeof (T) == typeof (double))
            {
                return (IMatrix<T>)(object)new IdentityMatrix(OperationContext.Default, size);
            }
            if (typeof (T) == typeof (Expression))
            {
                return (IMatrix<T>)(object)new IdentityMatrixOfExpression(OperationContext.Default, size);
            }
            if (typeof (T) == typeof (EFloat))
            {
                return (IMatrix<T>)(object)new IdentityMatrixOfHighPrecision(OperationContext.Default, size);
            }

            throw new NotSupportedException();
        }

        public static IMatrix<T> Null<T>(long rows, long columns)
        {
            // EFloat and expression matrices get an explicit zero as their fill value because
            // default(T) is null for these types; other types use default(T), e.g. 0.0 for double.
            if (typeof (T) == typeof (EFloat))
            {
                return (IMatrix<T>)(object)new NullMatrix<EFloat>(OperationContext.Default, rows, columns, EFloat.Zero);
            }
            else if (typeof (T) == typeof (Expression))
            {
                // The Expression zero depends on Precision.Context, as in the other Expression
                // factories in this class.
                return (IMatrix<T>)(object)new NullMatrix<Expression>(OperationContext.Default, rows, columns, Precision.Context == null ? ConstantZero.Instance : (Expression)ConstantBigZero.Instance);
            }
            else
            {
                return new NullMatrix<T>(OperationContext.Default, rows, columns, default (T));                
            }
        }

        public static IAunfMatrix<T> AunfMatrix<T>(ISparseMatrix<T> sparsePart, IKroneckerMatrix<T> kroneckerPart)
        {
            // Builds an IAunfMatrix from the given sparse and Kronecker parts, which share T; only
            // double and EFloat are handled.
            if (typeof(T) == typeof(double))
            {
                return (IAunfMatrix<T>)(object)new AunfMatrixOfDouble((ISparseMatrix<double>)(object)sparsePart, (IKroneckerMatrix<double>)(object)kroneckerPart, OperationContext.Default);
            }
            if (typeof (T) == typeof (EFloat))
            {
                return (IAunfMatrix<T>)(object)new AunfMatrixOfHighPrecision((ISparseMatrix<EFloat>)(object)sparsePart, (IKroneckerMatrix<EFloat>)(object)kroneckerPart, OperationContext.Default);
            }
            throw new NotSupportedException();
        }

        #endregion

        #endregion creational methods
    }
}
