/*
 * Performs block Gauss-Seidel sweeps over a block matrix and block vectors, updating the result in
 * place. For each diagonal block row it copies the right-side block into a scratch buffer and
 * subtracts the off-diagonal block contributions of the current result. It then solves the
 * diagonal block with the inner solver, using the current block as its initial guess. Blocks are
 * overwritten in order, so later rows in the same sweep see the newer values. An optional
 * relaxation blends old and new values, and the summed absolute change decides termination.
 */
namespace WELSATRO.Analysis.Markovian.Steadystate {
    using System;
    using System.Linq;
    using WELSATRO.Analysis.Common.Algorithm;
    using WELSATRO.Analysis.Common.Algorithm.Metadata;
    using Common.Factory;
    using WELSATRO.Analysis.Common.Math;
    using WELSATRO.Analysis.Common.Math.Vector;
    using WELSATRO.Analysis.Common.Math.Matrix;

    /// <summary>
    /// A group Gauss-Seidel iteration algorithm.
    /// </summary>
    /// <cause>Book: Iterative Methods for Sparse Linear Systems, Yousef Saad, Siam, ISBN 0-89871-534-2, 2003, page 96f</cause>
    public class GroupGaussSeidelIteration : AbstractIterativeSolver, IRelaxedLinearEquationSolver<double> {
        /// <summary>
        /// The buffer provider factory to use.
        /// </summary>
        [Dependency]
        public IFactory<IBufferProvider> BufferProviderFactory { get; set; }

        /// <summary>
        /// The inner solver that is used to solve linear equations of the matrices forming the diagonal.
        /// </summary>
        [Dependency, ProvidedInputs("Matrix", "RightVector", "InitialGuess")]
        public ILinearEquationSolver<double> InnerLinearEquationSolver { get; set; }

        public IMatrix<double> Matrix { get; set; }
        public IVector<double> RightVector { get; set; }
        public IVector<double> InitialGuess { get; set; }

        /// <summary>
        /// The solution overwrites the caller's InitialGuess.
        /// </summary>
        public IVector<double> ResultVector => InitialGuess;

        /// <summary>
        /// Set to 1 by the constructor. Any other value blends each solved block with its previous
        /// values.
        /// </summary>
        public double Relaxation { get; set; }

        /// <summary>
        /// Initialize a new GGS algorithm.
        /// </summary>
        public GroupGaussSeidelIteration() {
            Relaxation = 1;
        }

        protected override void DoExecute() {
            // The casts require the matrix and both vectors to be block types, so plain vectors
            // fail here.
            IBlockMatrix<double> typedMatrix = (IBlockMatrix<double>)Matrix;
            IBlockVector<double> typedRightVector = (IBlockVector<double>)RightVector;
            IBlockVector<double> typedResultVector = (IBlockVector<double>)ResultVector;

            // Both scratch buffers are sized for the largest block and reused for every block row.
            // Only the leading entries are used, hence GetPartial at the solve.
            long maxBlockLength = typedResultVector.BlockLengths.Max();

            using(IBufferProvider bufferProvider = BufferProviderFactory.Make()) {
                IVector<double> oldResultBlock = bufferProvider.GetVector<double>(maxBlockLength);
                IVector<double> rightVectorCache = bufferProvider.GetVector<double>(maxBlockLength);

                int innerSize = typedResultVector.BlockLengths.Count;

                for(long counter = 0;; counter++) {
                    double diff = 0;

                    for(int outerRow = 0; outerRow < innerSize; outerRow++) {
                        IVector<double> resultBlock = typedResultVector.GetBlock(outerRow);
                        IVector<double> rightBlock = typedRightVector.GetBlock(outerRow);

                        // The pre-solve copy of the block feeds both the change measure and the
                        // relaxation blend.
                        Vectors.Set(oldResultBlock, resultBlock);
                        Vectors.Set(rightVectorCache, rightBlock);

                        for(int outerColumn = 0; outerColumn < innerSize; outerColumn++) {
                            if(outerRow != outerColumn) {
                                IVector<double> columnBlock = typedResultVector.GetBlock(outerColumn);
                                // The block at (outerColumn, outerRow) is applied to result block
                                // outerColumn and subtracted from the cached right side. Blocks
                                // already updated in this sweep contribute their new values.
                                IMatrix<double> matrixBlock = typedMatrix.GetBlock(outerColumn, outerRow);
                                matrixBlock.AccumulateMultiplyFromLeft(columnBlock, rightVectorCache, -1);
                            }
                        }

                        InnerLinearEquationSolver.Matrix = typedMatrix.GetBlock(outerRow, outerRow);
                        // The result block itself is the initial guess, so the inner solver
                        // overwrites it in place.
                        InnerLinearEquationSolver.InitialGuess = resultBlock;
                        InnerLinearEquationSolver.RightVector = rightVectorCache.GetPartial(0, rightBlock.Length);
                        InnerLinearEquationSolver.Execute();

                        // Without relaxation, the change is the L1 distance between the solved and
                        // previous block. Otherwise new = Relaxation * solved + (1 - Relaxation) *
                        // old. For example, Relaxation 0.5 with old 2 and solved 4 gives 3 and
                        // adds 1 to diff.
                        if(Relaxation == 1.0) {
                            for(long i = 0; i < resultBlock.Length; i++) {
                                diff += Math.Abs(resultBlock[i] - oldResultBlock[i]);
                            }
                        } else {
                            for(long i = 0; i < resultBlock.Length; i++) {
                                double oldValue = oldResultBlock[i];
                                double newValue = (Relaxation * resultBlock[i]) + ((1 - Relaxation) * oldValue);
                                diff += Math.Abs(newValue - oldValue);
                                resultBlock[i] = newValue;
                            }
                        }
                    }

                    // diff totals the change over all blocks in the sweep. counter + 1 makes the
                    // first sweep report 1, and no other exit exists.
                    if(CheckCompletionAndReport(diff, counter + 1)) {
                        break;
                    }
                }
            }
        }
    }
}
