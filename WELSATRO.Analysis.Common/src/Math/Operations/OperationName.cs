/*
 * Lists the library's atomic operations and, through attributes, gives each one an alias and a
 * signature. The signatures use open generic types such as IVector<> and IMatrix<>, and a null
 * type leaves that slot unused. Several members share an alias, such as Add, Scale, Accumulate or
 * Clear, so only their argument types and extra flags tell them apart.
 */
using System;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Common.Math.Operations {

    /// <summary>
    /// Enumerates the atomic operation types the library offers
    /// </summary>
    public enum OperationName {

        [OperationAlias("Add")]
        [OperationArguments(typeof(IVector<>), typeof(IVector<>),
            typeof(IVector<>), ExtraOperationArguments.ScaleFactor)]
        VectorAdd,

        /// <summary>
        /// Target and Extra can only be set by name, and those settings apply after the
        /// constructor; so this member ends with target IVector&lt;&gt; and extra ScaleFactor,
        /// although null and None are passed positionally.
        /// </summary>
        [OperationAlias("Scale")]
        [OperationArguments(typeof(IVector<>), null, null,
            ExtraOperationArguments.None, Target=typeof(IVector<>),
            Extra=ExtraOperationArguments.ScaleFactor)]
        VectorScale,

        [OperationAlias("Accumulate")]
        [OperationArguments(typeof(IVector<>), null, null,
            ExtraOperationArguments.None, Target=typeof(IVector<>),
            Extra=ExtraOperationArguments.ScaleFactor)]
        VectorAccumulate,

        [OperationAlias("ElementwiseMultiply")]
        [OperationArguments(typeof(IVector<>), typeof(IVector<>),
            typeof(IVector<>), ExtraOperationArguments.None)]
        VectorElementwiseMultiply,

        [OperationAlias("AccumulateElementwiseMultiply")]
        [OperationArguments(typeof(IVector<>), typeof(IVector<>),
            typeof(IVector<>), ExtraOperationArguments.ScaleFactor)]
        VectorAccumulateElementwiseMultiply,

        [OperationAlias("Clear")]
        [OperationArguments(typeof(IVector<>), null, null,
            ExtraOperationArguments.None)]
        VectorClear,

        /// <summary>
        /// Shares the Clear alias with VectorClear; the Length flag marks the extra argument giving
        /// how many leading elements to clear.
        /// </summary>
        [OperationAlias("Clear")]
        [OperationArguments(typeof(IVector<>), null, null,
            ExtraOperationArguments.None, Extra=ExtraOperationArguments.Length)]
        VectorClearFirstN,
            

        /// <summary>
        /// Matrix counterparts of the vector Add, Scale, Accumulate and Clear, with the same
        /// argument shapes over IMatrix&lt;&gt;.
        /// </summary>
        [OperationAlias("Add")]
        [OperationArguments(typeof(IMatrix<>), typeof(IMatrix<>),
            typeof(IMatrix<>), ExtraOperationArguments.ScaleFactor)]
        MatrixAdd,

        [OperationAlias("Scale")]
        [OperationArguments(typeof(IMatrix<>), null, null,
            ExtraOperationArguments.None, Target=typeof(IMatrix<>),
            Extra=ExtraOperationArguments.ScaleFactor)]
        MatrixScale,

        [OperationAlias("Accumulate")]
        [OperationArguments(typeof(IMatrix<>), null, null,
            ExtraOperationArguments.None, Target=typeof(IMatrix<>),
            Extra=ExtraOperationArguments.ScaleFactor)]
        MatrixAccumulate,

        [OperationAlias("Clear")]
        [OperationArguments(typeof(IMatrix<>), null, null,
            ExtraOperationArguments.None)]
        MatrixClear,

        /// <summary>
        /// In the four multiply variants the matrix is the base and vectors fill operand and
        /// target; the accumulate forms add the ScaleFactor flag.
        /// </summary>
        [OperationAlias("MultiplyFromLeft")]
        [OperationArguments(typeof(IMatrix<>), typeof(IVector<>),
            typeof(IVector<>), ExtraOperationArguments.None)]
        VectorMatrixMultiplyFromLeft,

        [OperationAlias("AccumulateMultiplyFromLeft")]
        [OperationArguments(typeof(IMatrix<>), typeof(IVector<>),
            typeof(IVector<>), ExtraOperationArguments.ScaleFactor)]
        VectorMatrixAccumulateMultiplyFromLeft,

        [OperationAlias("MultiplyFromRight")]
        [OperationArguments(typeof(IMatrix<>), typeof(IVector<>),
            typeof(IVector<>), ExtraOperationArguments.None)]
        VectorMatrixMultiplyFromRight,

        [OperationAlias("AccumulateMultiplyFromRight")]
        [OperationArguments(typeof(IMatrix<>), typeof(IVector<>),
            typeof(IVector<>), ExtraOperationArguments.ScaleFactor)]
        VectorMatrixAccumulateMultiplyFromRight,

        /// <summary>
        /// Has no target and declares a return type instead, as do the column product, Sum and
        /// L1Norm below.
        /// </summary>
        [OperationAlias("ScalarProduct")]
        [OperationArguments(typeof(IVector<>), typeof(IVector<>),
            null, ExtraOperationArguments.None, Return=typeof(TheGenericArgument))]
        VectorScalarProduct,

        /// <summary>
        /// The named Extra replaces the positional None, so ColumnIndex marks the extra argument
        /// naming the column.
        /// </summary>
        [OperationAlias("ScalarProductWithColumn")]
        [OperationArguments(typeof(IMatrix<>), typeof(IVector<>),
            null, ExtraOperationArguments.None, 
            Extra=ExtraOperationArguments.ColumnIndex, Return=typeof(TheGenericArgument))]
        VectorMatrixScalarProductWithColumn,

        [OperationAlias("Sum")]
        [OperationArguments(typeof(IVector<>), null, null,
            ExtraOperationArguments.None, Return=typeof(TheGenericArgument))]
        VectorSumElements,

        [OperationAlias("L1Norm")]
        [OperationArguments(typeof(IVector<>), null, null, 
            ExtraOperationArguments.None, Return=typeof(TheGenericArgument))]
        VectorL1Norm
    }
}
