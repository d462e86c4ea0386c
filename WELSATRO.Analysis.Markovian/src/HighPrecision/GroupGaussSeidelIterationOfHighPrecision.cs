/*
 * Solves a block-structured linear system by block Gauss-Seidel sweeps in EFloat arithmetic,
 * updating the iterate in place in InitialGuess. Each sweep visits the block rows in order: it
 * subtracts the off-diagonal couplings from that row's right side using the current iterate, hands
 * the diagonal block to InnerLinearEquationSolver, then applies Relaxation. The summed absolute
 * change over the sweep, with the sweep count, goes to CheckCompletionAndReport, which decides
 * when the loop stops.
 */
using System;
using System.Linq;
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
    public class GroupGaussSeidelIterationOfHighPrecision : AbstractIterativeSolverOfHighPrecision, IRelaxedLinearEquationSolver<EFloat>
    {
        [Dependency]
        public IFactory<IBufferProvider> BufferProviderFactory { get; set; }

        [Input]
        public EContext PrecisionContext { get; set; }

        [Dependency]
        [ProvidedInputs("Matrix", "RightVector", "InitialGuess")]
        public ILinearEquationSolver<EFloat> InnerLinearEquationSolver { get; set; }

        public IMatrix<EFloat> Matrix { get; set; }

        public IVector<EFloat> RightVector { get; set; }

        public IVector<EFloat> InitialGuess { get; set; }

        public IVector<EFloat> ResultVector
        {
            get { return InitialGuess; }
        }

        /// <summary>
        /// Relaxation defaults to one, the plain Gauss-Seidel step with no blending.
        /// </summary>
        public GroupGaussSeidelIterationOfHighPrecision()
        {
            Relaxation = EFloat.One;
        }

        public EFloat Relaxation { get; set; }

        protected override void DoExecute()
        {
            // The casts require Matrix, RightVector and InitialGuess to be block types; a plain
            // matrix or vector throws InvalidCastException here.
            var matrix = (IBlockMatrix<EFloat>)Matrix;
            var rightVector = (IBlockVector<EFloat>)RightVector;
            var result = (IBlockVector<EFloat>)ResultVector;
            // Scratch buffers are sized for the largest block so every block row can work on a
            // prefix view of them.
            long blockCapacity = result.BlockLengths.Max();
            using (IBufferProvider bufferProvider = BufferProviderFactory.Make())
            {
                IVector<EFloat> oldTemp = bufferProvider.GetVector<EFloat>(blockCapacity);
                IVector<EFloat> rhTemp = bufferProvider.GetVector<EFloat>(blockCapacity);
                int blockCount = result.BlockLengths.Count;
                long iterationCount = 0L;
                while (true)
                {
                    EFloat delta = EFloat.Zero;
                    for (int blockRow = 0; blockRow < blockCount; blockRow++)
                    {
                        IVector<EFloat> resultBlock = result.GetBlock(blockRow);
                        IVector<EFloat> rightVectorBlock = rightVector.GetBlock(blockRow);
                        IVector<EFloat> oldBlock = oldTemp.GetPartial(0, resultBlock.Length, 1);
                        IVector<EFloat> rhBlock = rhTemp.GetPartial(0, rightVectorBlock.Length, 1);
                        // oldBlock keeps the block's value before the solve, for the change
                        // measure and for relaxation.
                        Vectors.Set(oldBlock, resultBlock);
                        Vectors.Set(rhBlock, rightVectorBlock);
                        // Blocks earlier in the sweep were already updated in place, so their new
                        // values feed this row, while later blocks still hold the previous sweep's
                        // values; the coupling block is read as (blockColumn, blockRow).
                        for (int blockColumn = 0; blockColumn < blockCount; blockColumn++)
                        {
                            if (blockRow != blockColumn)
                            {
                                IVector<EFloat> coefficients = result.GetBlock(blockColumn);
                                IMatrix<EFloat> matrixBlock = matrix.GetBlock(blockColumn, blockRow);
                                matrixBlock.AccumulateMultiplyFromLeft(coefficients, rhBlock, -1.0);
                            }
                        }
                        // The diagonal block is solved with the current block as starting guess,
                        // and the answer is read back from resultBlock.
                        InnerLinearEquationSolver.Matrix = matrix.GetBlock(blockRow, blockRow);
                        InnerLinearEquationSolver.InitialGuess = resultBlock;
                        InnerLinearEquationSolver.RightVector = rhBlock;
                        InnerLinearEquationSolver.Execute();
                        if (Relaxation.CompareTo(EFloat.One) == 0)
                        {
                            for (long i = 0; i < resultBlock.Length; i++)
                            {
                                // oldTemp[i] equals oldBlock[i] because that view starts at 0 with
                                // stride 1.
                                delta = delta.Add(resultBlock[i].Subtract(oldTemp[i], PrecisionContext).Abs(PrecisionContext), PrecisionContext);
                            }
                        }
                        else
                        {
                            for (long i = 0; i < resultBlock.Length; i++)
                            {
                                EFloat prev = oldTemp[i];
                                // Blends new and old, e.g. Relaxation 0.5, old 2, new 4 gives 3
                                // and adds 1 to delta; the blended value is stored before later
                                // block rows read it.
                                EFloat val = Relaxation.Multiply(resultBlock[i], PrecisionContext).Add(EFloat.One.Subtract(Relaxation, PrecisionContext).Multiply(prev, PrecisionContext), PrecisionContext);
                                delta = delta.Add(val.Subtract(prev, PrecisionContext).Abs(PrecisionContext), PrecisionContext);
                                resultBlock[i] = val;
                            }
                        }
                    }
                    EFloat deltaRef = delta;
                    long iterationCountNew = iterationCount + 1;
                    iterationCount = iterationCountNew;
                    // delta is the L1 change of the whole sweep.
                    if (CheckCompletionAndReport(deltaRef, iterationCountNew))
                    {
                        break;
                    }
                }
            }
        }
    }
}
