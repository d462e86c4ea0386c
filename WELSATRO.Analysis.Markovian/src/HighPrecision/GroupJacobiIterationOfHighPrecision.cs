/*
 * Solves a block-structured linear system by block Jacobi iteration in EFloat arithmetic, updating
 * InitialGuess in place. One inner solver per diagonal block is made up front and bound to fixed
 * blocks of the shared buffers, so each iteration only refills the right side, subtracts the
 * off-diagonal couplings computed from the previous iterate and reruns every inner solver in
 * parallel. Relaxation and the L1 change measure follow, and CheckCompletionAndReport decides when
 * the loop stops.
 */
using System;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Factory;
using WELSATRO.Analysis.Common.Math;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.Markovian.Steadystate;
using PeterO.Numbers;

namespace WELSATRO.Analysis.Markovian.HighPrecision
{
    public class GroupJacobiIterationOfHighPrecision : AbstractIterativeSolverOfHighPrecision, IRelaxedLinearEquationSolver<EFloat>
    {
        [Dependency]
        public IFactory<IBufferProvider> BufferProviderFactory { get; set; }

        [Input]
        public EContext PrecisionContext { get; set; }

        [Dependency]
        [ProvidedInputs("Matrix", "RightVector", "InitialGuess")]
        public IFactory<ILinearEquationSolver<EFloat>> InnerLinearEquationSolverFactory { get; set; }

        public IMatrix<EFloat> Matrix { get; set; }

        public IVector<EFloat> RightVector { get; set; }

        public IVector<EFloat> InitialGuess { get; set; }

        public IVector<EFloat> ResultVector
        {
            get { return InitialGuess; }
        }

        public GroupJacobiIterationOfHighPrecision()
        {
            Relaxation = EFloat.One;
        }

        public EFloat Relaxation { get; set; }

        protected override void DoExecute()
        {
            var matrix = (IBlockMatrix<EFloat>)Matrix;
            // All off-diagonal blocks as one operator, fetched once and reused by every iteration.
            var offDiagonals = matrix.GetPartialBlocks(~PartialMask.Diagonal);
            var rightVector = (IBlockVector<EFloat>)RightVector;
            var result = (IBlockVector<EFloat>)ResultVector;
            using (IBufferProvider bufferProvider = BufferProviderFactory.Make())
            {
                // oldTemp holds the previous iterate; rhsTemp is the per-iteration right side that
                // the inner solvers read through their bound blocks.
                IBlockVector<EFloat> oldTemp = bufferProvider.GetCompatibleVector<EFloat>(result);
                IBlockVector<EFloat> rhsTemp = bufferProvider.GetCompatibleVector<EFloat>(rightVector);
                int blockCount = result.BlockLengths.Count;
                ILinearEquationSolver<EFloat>[] innerSolvers = new ILinearEquationSolver<EFloat>[blockCount];
                for (int blockRow = 0; blockRow < blockCount; blockRow++)
                {
                    // A separate solver per block lets the blocks run concurrently; each reads its
                    // own rhsTemp block and writes its own result block.
                    ILinearEquationSolver<EFloat> solver = InnerLinearEquationSolverFactory.Make();
                    solver.Matrix = matrix.GetBlock(blockRow, blockRow);
                    solver.RightVector = rhsTemp.GetBlock(blockRow);
                    solver.InitialGuess = result.GetBlock(blockRow);
                    innerSolvers[blockRow] = solver;
                }
                long iterationCount = 0L;
                while (true)
                {
                    // Both copies come before the product below, which reads result before any
                    // block changes, so every block uses the same previous iterate.
                    Vectors.Set(oldTemp, result);
                    Vectors.Set(rhsTemp, rightVector);

                    offDiagonals.AccumulateMultiplyFromLeft(result, rhsTemp, -1.0);

                    // Each block's solve starts from its current values and leaves its answer in
                    // result through the bound InitialGuess.
                    ParallelUtil.For(0, blockCount, i => { innerSolvers[i].Execute(); });

                    EFloat delta = EFloat.Zero;
                    if (Relaxation.CompareTo(EFloat.One) == 0)
                    {
                        for (long i = 0; i < result.Length; i++)
                        {
                            delta = delta.Add(result[i].Subtract(oldTemp[i], PrecisionContext).Abs(PrecisionContext), PrecisionContext);
                        }
                    }
                    else
                    {
                        // The blend runs over the whole vector after all blocks are solved, e.g.
                        // Relaxation 1.5, old 1, new 2 gives 2.5 and adds 1.5 to delta.
                        for (long i = 0; i < result.Length; i++)
                        {
                            EFloat prev = oldTemp[i];
                            EFloat val = Relaxation.Multiply(result[i], PrecisionContext).Add(EFloat.One.Subtract(Relaxation, PrecisionContext).Multiply(prev, PrecisionContext), PrecisionContext);
                            delta = delta.Add(val.Subtract(prev, PrecisionContext).Abs(PrecisionContext), PrecisionContext);
                            result[i] = val;
                        }
                    }
                    EFloat deltaRef = delta;
                    long iterationCountNew = iterationCount + 1;
                    iterationCount = iterationCountNew;
                    // delta is the L1 change of the whole vector over one iteration.
                    if (CheckCompletionAndReport(deltaRef, iterationCountNew))
                    {
                        break;
                    }
                }
            }
        }
    }
}
