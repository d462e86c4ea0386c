/*
 * Builds decision trees that pick which operations implementation runs a call, using the
 * operation's name and its Base, Operand and Target objects, for double or for EFloat values. The
 * four public factories differ only in the leaf implementations they prepare: sequential or
 * parallel, and at which size thresholds. Each hands its pieces to one of two private builders
 * that fix the shared dispatch order. That order is block-preferred and split-wrapper objects
 * first, then each specialised matrix kind, then identity vectors and column-vector scalar
 * products, and finally dense operations. The high-precision variants pass one EContext to every
 * implementation constructed with it.
 */
namespace WELSATRO.Analysis.Common.Math.Operations
{
	using WELSATRO.Analysis.Common.Math.Matrix;
	using WELSATRO.Analysis.Common.Math.Operations.Implementation;
	using WELSATRO.Analysis.Common.Math.Operations.Marker;
	using WELSATRO.Analysis.Common.Math.Vector;
	using PeterO.Numbers;

	/// <summary>
	/// Stateless static factory; each public call constructs new operation objects and a new tree.
	/// </summary>
	public static class OperationConfigurations
	{
		#region Create methods

		/// <summary>
		/// Size threshold of 1024. The size checks below compare against blockSize &lt;&lt; 1,
		/// which is 2048, so a vector or sparse matrix goes parallel only at 2049 elements or
		/// columns or more. The parallel implementations are constructed with 1024 itself.
		/// </summary>
		private const long blockSize = (long)1 << 10;

		/// <summary>
		/// Assembles the double-precision tree from the five caller-chosen pieces.
		/// </summary>
		private static IDecisionExpressionSource Default(
				IDecisionExpressionSource nativeDenseVectorOperations,
				IDecisionExpressionSource blockOperations,
				IDecisionExpressionSource basicSparseMultiplyFormLeftOperations,
				IDecisionExpressionSource nativeSparseMultiplyFormLeftOperations,
				IDecisionExpressionSource aunfMultiplyOperations)
		{
			// The one dense implementation created here serves two roles: the fallback for
			// unrecognised matrices and the fallback for vectors that are not all native.
			var denseOperations = new SequentialDenseOperationsOfDouble();

			// Native dense vector operations apply only when each of Base, Operand and Target is
			// null or an INativeVector<double>; a single managed vector among them sends the call
			// to the general dense code.
			var defaultOperations = Decisions.Conditional()
					.If(oi => OperableUtils.NullOrIs<INativeVector<double>>(oi.Base) && OperableUtils.NullOrIs<INativeVector<double>>(oi.Operand) && OperableUtils.NullOrIs<INativeVector<double>>(oi.Target), nativeDenseVectorOperations)
					.Else(denseOperations);

			// Scalar products with a matrix column get their own unwrap operation; every other
			// operation on a split wrapper uses the general unwrapping implementation.
			var splitWrapperOperations = Decisions.Conditional()
					.If(oi => oi.Name == OperationName.VectorMatrixScalarProductWithColumn, Decisions.Factory<UnwrapSplitWrapperScalarProductWithColumnOperation<double>>())
					.Else(new UnwrapSplitWrapperOperations<double>());

			// Only left multiplication, plain or accumulating, is delegated to the caller's sparse
			// choices. The native variant needs a native sparse Base and native vectors as both
			// Operand and Target, so a native sparse matrix with a managed target vector takes the
			// basic path. Other sparse operations always run sequentially.
			var sparseOperations = Decisions.Conditional()
					.If(
						oi => oi.Name == OperationName.VectorMatrixMultiplyFromLeft || oi.Name == OperationName.VectorMatrixAccumulateMultiplyFromLeft,
						Decisions.Conditional()
								.If(
									oi => (oi.Base is INativeSparseMatrix<double>) && (oi.Operand is INativeVector<double>) && (oi.Target is INativeVector<double>),
									nativeSparseMultiplyFormLeftOperations)
								.Else(basicSparseMultiplyFormLeftOperations))
					.Else(new SequentialSparseMatrixOperationsOfDouble());

			var normalizedLinearSystemOperations = Decisions.Conditional()
					.If(oi => oi.Name == OperationName.VectorMatrixScalarProductWithColumn, Decisions.Factory<NormalizedLinearSystemScalarProductWithColumnOperation>())
					.Else(new NormalizedLinearSystemOperations());

			var linearCombinationOperations = Decisions.Conditional()
					.If(oi => oi.Name == OperationName.VectorMatrixScalarProductWithColumn, Decisions.Factory<SequentialLinearCombinationMatrixScalarProductWithColumnOperationOfDouble>())
					.Else(new SequentialLinearCombinationMatrixOperations<double>());

			// Branches are listed from wrapper kinds to concrete matrix kinds to vectors. A
			// block-preferred Base therefore goes to block operations even if it is also a matrix,
			// and a split wrapper on any side is handled before the matrix type of Base is
			// examined.
			return Decisions.Conditional()
					.If(oi => oi.Base is IBlockPreferredOperable, blockOperations)
					.If(oi => oi.Base is IOperableSplitWrapper, Decisions.Conditional()
							.If(oi => !OperableUtils.NullOrSplitSupported(oi.Operand) || !OperableUtils.NullOrSplitSupported(oi.Target), splitWrapperOperations)
							.If(oi => oi.Operand is IBlockPreferredOperable || oi.Target is IBlockPreferredOperable, blockOperations)
							.Else(splitWrapperOperations))
					.If(oi => oi.Operand is IOperableSplitWrapper || oi.Target is IOperableSplitWrapper, splitWrapperOperations)
					.If(oi => oi.Base is IMatrix<double>, Decisions.Conditional()
							.If(oi => oi.Base is ISparseMatrix<double>, sparseOperations)
							.If(oi => oi.Base is IKroneckerMatrix<double>, new SequentialKroneckerMatrixOperationsOfDouble())
							.If(oi => oi.Base is IAunfMatrix<double>, aunfMultiplyOperations)
							.If(oi => oi.Base is ILinearCombinationMatrix<double>, linearCombinationOperations)
							.If(oi => oi.Base is IdentityMatrix, new IdentityMatrixOperations<double>())
							.If(oi => oi.Base is DiagonalMatrix<double>, new DiagonalMatrixOperationsOfDouble())
							.If(oi => oi.Base is NormalizedLinearSystemWrapper, normalizedLinearSystemOperations)
							.If(oi => oi.Base is NullMatrix<double>, new NullMatrixOperations<double>(0.0))
							.Else(denseOperations))
					.If(oi => oi.Base is IdentityVector, new IdentityVectorBaseOperations())
					.If(oi => oi.Operand is IdentityVector, new IdentityVectorOperandOperations())
					.If(oi => oi.Name == OperationName.VectorScalarProduct, Decisions.Conditional()
							.If(oi => oi.Base is MatrixColumnVector<double>, new MatrixColumnVectorBaseScalarProductOperation<double>())
							.If(oi => oi.Operand is MatrixColumnVector<double>, new MatrixColumnVectorOperandScalarProductOperation<double>())
							.Else(defaultOperations))
					.Else(defaultOperations);
		}

		/// <summary>
		/// Mirrors Default for EFloat values but takes no native pieces. Vectors and unrecognised
		/// matrices both fall to the caller's dense operations, and left multiplication by a sparse
		/// matrix always uses the basic implementation.
		/// </summary>
		private static IDecisionExpressionSource DefaultHighPrecision(
				IDecisionExpressionSource denseOperations,
				IDecisionExpressionSource blockOperations,
				IDecisionExpressionSource basicSparseMultiplyFormLeftOperations,
				IDecisionExpressionSource aunfMultiplyOperations,
				EContext context)
		{
			var splitWrapperOperations = Decisions.Conditional()
					.If(oi => oi.Name == OperationName.VectorMatrixScalarProductWithColumn, Decisions.Factory<UnwrapSplitWrapperScalarProductWithColumnOperation<EFloat>>())
					.Else(new UnwrapSplitWrapperOperations<EFloat>());
			// There is no native sparse branch here; sparse operations other than left
			// multiplication use the sequential EFloat implementation with the shared context.
			var sparseOperations = Decisions.Conditional()
					.If(oi => oi.Name == OperationName.VectorMatrixMultiplyFromLeft || oi.Name == OperationName.VectorMatrixAccumulateMultiplyFromLeft, basicSparseMultiplyFormLeftOperations)
					.Else(new SequentialSparseMatrixOperationsOfHighPrecision(context));
			var normalizedLinearSystemOperations = Decisions.Conditional()
					.If(oi => oi.Name == OperationName.VectorMatrixScalarProductWithColumn, Decisions.Return(new NormalizedLinearSystemScalarProductWithColumnOperationOfHighPrecision(context)))
					.Else(new NormalizedLinearSystemOperationsOfHighPrecision(context));
			var linearCombinationOperations = Decisions.Conditional()
					.If(oi => oi.Name == OperationName.VectorMatrixScalarProductWithColumn, Decisions.Return(new SequentialLinearCombinationMatrixScalarProductWithColumnOperationOfHighPrecision(context)))
					.Else(new SequentialLinearCombinationMatrixOperations<EFloat>());

			// The tree is grown step by step, each If extending the selection, in the same order
			// as Default, starting with a block-preferred Base.
			var selection = Decisions.Conditional()
					.If(oi => oi.Base is IBlockPreferredOperable, blockOperations);

			// A split-wrapper Base is unwrapped when Operand or Target is present and does not
			// support splitting. Otherwise a block-preferred Operand or Target gets block
			// operations, and only then does plain unwrapping apply.
			selection = selection.If(oi => oi.Base is IOperableSplitWrapper, Decisions.Conditional()
					.If(oi => !OperableUtils.NullOrSplitSupported(oi.Operand) || !OperableUtils.NullOrSplitSupported(oi.Target), splitWrapperOperations)
					.If(oi => oi.Operand is IBlockPreferredOperable || oi.Target is IBlockPreferredOperable, blockOperations)
					.Else(splitWrapperOperations));

			// Reached when Base is not a split wrapper but Operand or Target is; unwrapping is
			// used here whatever their block preference.
			selection = selection.If(oi => oi.Operand is IOperableSplitWrapper || oi.Target is IOperableSplitWrapper, splitWrapperOperations);

			// Matrix tests use the EFloat element type and the high-precision identity and
			// normalized-system classes. NullMatrixOperations receives EFloat.Zero where the
			// double tree passes 0.0.
			return selection.If(oi => oi.Base is IMatrix<EFloat>, Decisions.Conditional()
							.If(oi => oi.Base is ISparseMatrix<EFloat>, sparseOperations)
							.If(oi => oi.Base is IKroneckerMatrix<EFloat>, new SequentialKroneckerMatrixOperationsOfHighPrecision(context))
							.If(oi => oi.Base is IAunfMatrix<EFloat>, aunfMultiplyOperations)
							.If(oi => oi.Base is ILinearCombinationMatrix<EFloat>, linearCombinationOperations)
							.If(oi => oi.Base is IdentityMatrixOfHighPrecision, new IdentityMatrixOperations<EFloat>())
							.If(oi => oi.Base is DiagonalMatrix<EFloat>, new DiagonalMatrixOperationsOfHighPrecision(context))
							.If(oi => oi.Base is NormalizedLinearSystemWrapperOfHighPrecision, normalizedLinearSystemOperations)
							.If(oi => oi.Base is NullMatrix<EFloat>, new NullMatrixOperations<EFloat>(EFloat.Zero))
							.Else(denseOperations))
					.If(oi => oi.Base is IdentityVectorOfHighPrecision, new IdentityVectorBaseOperationsOfHighPrecision(context))
					.If(oi => oi.Operand is IdentityVectorOfHighPrecision, new IdentityVectorOperandOperationsOfHighPrecision(context))
					.If(oi => oi.Name == OperationName.VectorScalarProduct, Decisions.Conditional()
							.If(oi => oi.Base is MatrixColumnVector<EFloat>, new MatrixColumnVectorBaseScalarProductOperation<EFloat>())
							.If(oi => oi.Operand is MatrixColumnVector<EFloat>, new MatrixColumnVectorOperandScalarProductOperation<EFloat>())
							.Else(denseOperations))
					.Else(denseOperations);
		}

		/// <summary>
		/// Double-precision configuration with parallel block operations and, for sparse matrices
		/// with more than 2048 columns, a parallel left multiplication constructed with blockSize.
		/// </summary>
		public static IDecisionExpressionSource Parallel()
		{
			var nativeDenseVectorOperations = Decisions.Conditional()
					.If(oi => oi.GetBase<IVector<double>>().Length > blockSize << 1, new SequentialDenseOperationsOfDouble())
					.Else(new SequentialDenseOperationsOfDouble());

			// Column scalar products on block-preferred objects stay sequential even here; all
			// other block operations run in parallel.
			var blockOperations = Decisions.Conditional()
					.If(oi => oi.Name == OperationName.VectorMatrixScalarProductWithColumn, Decisions.Factory<SequentialBlockScalarProductWithColumnOperationOfDouble>())
					.Else(new ParallelBlockOperationsOfDouble());

			// GetBase<ISparseMatrix<double>> is reached only through the sparse branch of Default,
			// where Base has already been tested as ISparseMatrix<double>. A matrix with 2048
			// columns stays sequential; one with 2049 goes parallel.
			var basicSparseMultiplyFormLeftOperations = Decisions.Conditional()
					.If(oi => oi.GetBase<ISparseMatrix<double>>().Columns > blockSize << 1, new ParallelSparseMatrixOperationsOfDouble(blockSize))
					.Else(new SequentialSparseMatrixOperationsOfDouble());

			var nativeSparseMultiplyFormLeftOperations = Decisions.Conditional()
					.If(oi => oi.GetBase<ISparseMatrix<double>>().Columns > blockSize << 1, new ParallelSparseMatrixOperationsOfDouble(blockSize))
					.Else(new SequentialSparseMatrixOperationsOfDouble());

			// Aunf matrices are always handled sequentially in this configuration.
			IDecisionExpressionSource aunfMultiplyOperations = Decisions.Return(new SequentialAunfMatrixOperationsOfDouble());

			return OperationConfigurations.Default(
					nativeDenseVectorOperations, blockOperations,
					basicSparseMultiplyFormLeftOperations, nativeSparseMultiplyFormLeftOperations, aunfMultiplyOperations);
		}

		/// <summary>
		/// Fully sequential double configuration in which dense, block and sparse multiplication
		/// all use sequential implementations, leaving Aunf multiplication as the one
		/// size-dependent choice.
		/// </summary>
		public static IDecisionExpressionSource Sequential()
		{
			// Return wraps a single implementation as an unconditional leaf.
			IDecisionExpressionSource nativeDenseVectorOperations = Decisions.Return(new SequentialDenseOperationsOfDouble());

			var blockOperations = Decisions.Conditional()
					.If(oi => oi.Name == OperationName.VectorMatrixScalarProductWithColumn, Decisions.Factory<SequentialBlockScalarProductWithColumnOperationOfDouble>())
					.Else(new SequentialBlockOperationsOfDouble());

			IDecisionExpressionSource basicSparseMultiplyFormLeftOperations = Decisions.Return(new SequentialSparseMatrixOperationsOfDouble());

			IDecisionExpressionSource nativeSparseMultiplyFormLeftOperations = Decisions.Return(new SequentialSparseMatrixOperationsOfDouble());

			// The Aunf branch of Default runs only when Base is an IAunfMatrix<double>, so the
			// cast holds. When its inner sparse matrix has more than 20 columns, the parallel
			// implementation is built with 10; otherwise the sequential one is used.
			var aunfMultiplyOperations = Decisions.Conditional()
					.If(oi => oi.GetBase<IAunfMatrix<double>>().SparseMatrix.Columns > 20, new ParallelAunfMatrixOperationsOfDouble(10))
					.Else(new SequentialAunfMatrixOperationsOfDouble());

			return OperationConfigurations.Default(
					nativeDenseVectorOperations, blockOperations,
					basicSparseMultiplyFormLeftOperations, nativeSparseMultiplyFormLeftOperations, aunfMultiplyOperations);
		}

		/// <summary>
		/// Sequential EFloat configuration; the given context is passed to every implementation
		/// constructed here and in DefaultHighPrecision that takes one.
		/// </summary>
		public static IDecisionExpressionSource SequentialOfHighPrecision(EContext context)
		{
			// DefaultHighPrecision uses this piece for both vector operations and unrecognised
			// matrices. A vector Base therefore gets the vector implementation, and anything else
			// gets the general dense one.
			var denseOperations = Decisions.Conditional()
					.If(oi => oi.Base is IVector<EFloat>, new SequentialDenseVectorOperationsOfHighPrecision(context))
					.Else(new SequentialDenseOperationsOfHighPrecision(context));

			var blockOperations = Decisions.Conditional()
					.If(oi => oi.Name == OperationName.VectorMatrixScalarProductWithColumn, Decisions.Return(new SequentialBlockScalarProductWithColumnOperationOfHighPrecision(context)))
					.Else(new SequentialBlockOperationsOfHighPrecision(context));

			IDecisionExpressionSource basicSparseMultiplyFormLeftOperations = Decisions.Return(new SequentialSparseMatrixOperationsOfHighPrecision(context));

			// As in Sequential, this is the only size-dependent choice: more than 20 columns in
			// the inner sparse matrix selects the parallel Aunf implementation with 10 and the
			// context.
			var aunfMultiplyOperations = Decisions.Conditional()
					.If(oi => oi.GetBase<IAunfMatrix<EFloat>>().SparseMatrix.Columns > 20, new ParallelAunfMatrixOperationsOfHighPrecision(10, context))
					.Else(new SequentialAunfMatrixOperationsOfHighPrecision(context));

			return OperationConfigurations.DefaultHighPrecision(
					denseOperations, blockOperations,
					basicSparseMultiplyFormLeftOperations, aunfMultiplyOperations, context);
		}

		/// <summary>
		/// Parallel EFloat configuration in which large vectors, block operations and wide sparse
		/// left multiplication run in parallel, while Aunf multiplication runs sequentially.
		/// </summary>
		public static IDecisionExpressionSource ParallelOfHighPrecision(EContext context)
		{
			// Vectors longer than 2048 use the parallel vector implementation built with
			// blockSize. Shorter vectors, and all matrices that reach this fallback, stay
			// sequential.
			DecisionNode denseOperations = Decisions.Conditional()
					.If(oi => oi.Base is IVector<EFloat>, Decisions.Conditional().If(oi => oi.GetBase<IVector<EFloat>>().Length > blockSize << 1, new ParallelDenseVectorOperationsOfHighPrecision(blockSize, context))
							.Else(new SequentialDenseVectorOperationsOfHighPrecision(context)))
					.Else(new SequentialDenseOperationsOfHighPrecision(context));

			DecisionNode blockOperations = Decisions.Conditional()
					.If(oi => oi.Name == OperationName.VectorMatrixScalarProductWithColumn, Decisions.Return(new SequentialBlockScalarProductWithColumnOperationOfHighPrecision(context)))
					.Else(new ParallelBlockOperationsOfHighPrecision(context));

			// Reached only for left multiplication with an ISparseMatrix<EFloat> Base, so GetBase
			// is applied to a sparse matrix; more than 2048 columns selects the parallel version.
			IDecisionExpressionSource basicSparseMultiplyFormLeftOperations = Decisions.Conditional()
					.If(oi => oi.GetBase<ISparseMatrix<EFloat>>().Columns > blockSize << 1, new ParallelSparseMatrixOperationsOfHighPrecision(blockSize, context))
					.Else(new SequentialSparseMatrixOperationsOfHighPrecision(context));

			IDecisionExpressionSource aunfMultiplyOperations = Decisions.Return(new SequentialAunfMatrixOperationsOfHighPrecision(context));

			return OperationConfigurations.DefaultHighPrecision(
					denseOperations, blockOperations,
					basicSparseMultiplyFormLeftOperations, aunfMultiplyOperations, context);
		}

		#endregion Create methods
	}
}
