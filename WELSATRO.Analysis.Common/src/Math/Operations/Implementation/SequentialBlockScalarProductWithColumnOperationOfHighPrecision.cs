/*
 * Computes the scalar product of a vector with one column of a block matrix. For each row block it
 * takes the partial product of the block holding that column with the matching operand block, and
 * combines the partials through MathUtil.KahanSum under the shared EContext.
 */
using System.Linq;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;
using PeterO.Numbers;

namespace WELSATRO.Analysis.Common.Math.Operations.Implementation
{
    internal class SequentialBlockScalarProductWithColumnOperationOfHighPrecision : IVectorMatrixScalarProductWithColumnOperation<EFloat>
    {
        private readonly EContext context;

        public SequentialBlockScalarProductWithColumnOperationOfHighPrecision(EContext context)
        {
            this.context = context;
        }

        public EFloat Invoke(IMatrix<EFloat> @base, IVector<EFloat> operand, long columnIndex)
        {
            // The cast throws when the matrix is not a block matrix.
            var typedMatrix = (IBlockMatrix<EFloat>)@base;

            // A non-block operand is split at the matrix row block lengths, so operand block i
            // lines up with row block i.
            var typedOperand = (operand as IBlockVector<EFloat>) ??
                operand.Split(typedMatrix.RowBlockLengths.ToArray());

            long blockLocalColumnIndex;
            var blockColumnIndex = typedMatrix.GetColumnBlockIndex(columnIndex, out blockLocalColumnIndex);

            var sum = EFloat.Zero;
            var compensation = EFloat.Zero;
            for (var blockRowIndex = 0; blockRowIndex < typedMatrix.RowBlockLengths.Count; blockRowIndex++)
            {
                MathUtil.KahanSum(
                    typedMatrix.GetBlock(blockRowIndex, blockColumnIndex)
                        .ScalarProductWithColumn(blockLocalColumnIndex, typedOperand.GetBlock(blockRowIndex)),
                    context,
                    ref sum,
                    ref compensation);
            }

            // The compensation left over from the loop is folded in once, at the end.
            return sum.Add(compensation, context);
        }
    }
}
