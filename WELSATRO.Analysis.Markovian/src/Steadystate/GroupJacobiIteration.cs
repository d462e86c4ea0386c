/*
 * Performs block Jacobi sweeps over a block matrix and block vectors, updating the result in
 * place. Each diagonal block gets its own inner solver instance, wired once to a block of a
 * right-side cache and a block of the result. Each sweep snapshots the result and refills the
 * cache with the right side minus the off-diagonal product of the old result. It then runs all
 * block solves in parallel and applies optional relaxation. The summed absolute change is handed
 * to CheckCompletionAndReport.
 */
namespace WELSATRO.Analysis.Markovian.Steadystate {
    using System;
    using WELSATRO.Analysis.Common.Algorithm;
    using WELSATRO.Analysis.Common.Algorithm.Metadata;
    using Common.Factory;
    using WELSATRO.Analysis.Common.Math;
    using WELSATRO.Analysis.Common.Math.Vector;
    using WELSATRO.Analysis.Common.Math.Matrix;

    /// <summary>
    /// A group-Jacobi iteration algorithm.
    /// </summary>
    public class GroupJacobiIteration : AbstractIterativeSolver, IRelaxedLinearEquationSolver<double> {
        /// <summary>
        /// The buffer provider factory to use.
        /// </summary>
        [Dependency]
        public IFactory<IBufferProvider> BufferProviderFactory { get; set; }

        /// <summary>
        /// The inner solver factory that is used to create instances that solve linear equations of the matrices forming the diagonal.
        /// </summary>
        [Dependency, ProvidedInputs("Matrix", "RightVector", "InitialGuess")]
        public IFactory<ILinearEquationSolver<double>> InnerLinearEquationSolverFactory { get; set; }

        public IMatrix<double> Matrix { get; set; }
        public IVector<double> RightVector { get; set; }
        public IVector<double> InitialGuess { get; set; }

        /// <summary>
        /// The solution overwrites the caller's InitialGuess.
        /// </summary>
        public IVector<double> ResultVector => InitialGuess;

        /// <summary>
        /// Gets or sets the relaxation/dampening factor.
        /// </summary>
        public double Relaxation { get; set; }

        /// <summary>
        /// Initialize a new group Jacobi algorithm.
        /// </summary>
        public GroupJacobiIteration() {
            // A Relaxation of 1 keeps each solved value unchanged.
            Relaxation = 1;
        }

        protected override void DoExecute() {
            IBlockMatrix<double> typedMatrix = (IBlockMatrix<double>)Matrix;
            // The off-diagonal part is extracted once and reused by every sweep.
            IBlockMatrix<double> offDiagonalMatrix = typedMatrix.GetPartialBlocks(PartialMask.OffDiagonal);
            IBlockVector<double> typedRightVector = (IBlockVector<double>)RightVector;
            IBlockVector<double> typedResultVector = (IBlockVector<double>)ResultVector;

            using(IBufferProvider bufferProvider = BufferProviderFactory.Make()) {
                IBlockVector<double> resultCache = (IBlockVector<double>)bufferProvider.GetCompatibleVector<double>(typedResultVector);
                IBlockVector<double> rightVectorCache = (IBlockVector<double>)bufferProvider.GetCompatibleVector<double>(typedRightVector);

                int outerSize = typedResultVector.BlockLengths.Count;
                ILinearEquationSolver<double>[] innerSolvers = new ILinearEquationSolver<double>[outerSize];
                // Separate instances let the parallel solves run without sharing solver state. The
                // sweep loop only refills rightVectorCache and never reassigns these inputs, and
                // each block solve writes into its own result block.
                for(int i = 0; i < outerSize; i++) {
                    ILinearEquationSolver<double> inner = InnerLinearEquationSolverFactory.Make();
                    inner.Matrix = typedMatrix.GetBlock(i, i);
                    inner.RightVector = rightVectorCache.GetBlock(i);
                    inner.InitialGuess = typedResultVector.GetBlock(i);
                    innerSolvers[i] = inner;
                }

                for(long counter = 0;; counter++) {
                    // Snapshots the previous iterate for the change measure and the relaxation
                    // blend.
                    Vectors.Set(resultCache, typedResultVector);
                    Vectors.Set(rightVectorCache, typedRightVector);
                    // All right-side blocks are formed from the previous result before any solve
                    // runs, so every block uses old values, unlike Gauss-Seidel.
                    offDiagonalMatrix.AccumulateMultiplyFromLeft(typedResultVector, rightVectorCache, -1);
                    // The block solves are independent of each other, so their order does not
                    // matter.
                    ParallelUtil.For(0, outerSize, (i) => { innerSolvers[i].Execute(); });

                    double diff = 0;
                    // With Relaxation other than 1, new = Relaxation * solved + (1 - Relaxation) *
                    // previous. For example, 0.5 with previous 2 and solved 4 gives 3 and adds 1
                    // to diff.
                    if(Relaxation == 1.0) {
                        for(long i = 0; i < typedResultVector.Length; i++) {
                            diff += Math.Abs(typedResultVector[i] - resultCache[i]);
                        }
                    } else {
                        for(long i = 0; i < ResultVector.Length; i++) {
                            double resultValue = resultCache[i];
                            double newValue = (Relaxation * typedResultVector[i]) + ((1 - Relaxation) * resultValue);
                            diff += Math.Abs(newValue - resultValue);
                            typedResultVector[i] = newValue;
                        }
                    }

                    // counter + 1 makes the first sweep report 1. Only CheckCompletionAndReport
                    // ends the loop.
                    if(CheckCompletionAndReport(diff, counter + 1)) {
                        break;
                    }
                }
            }
        }
    }
}
