/*
 * Serves a diagonal EFloat matrix whose diagonal values live in the vector held by the base class.
 */
namespace WELSATRO.Analysis.Common.Math.Matrix
{
    using System;
    using WELSATRO.Analysis.Common.Math.Operations;
    using WELSATRO.Analysis.Common.Math.Vector;

    using PeterO.Numbers;

    internal class DiagonalMatrixOfHighPrecision : DiagonalMatrix<EFloat>
    {
        public DiagonalMatrixOfHighPrecision(OperationContext operationContext, IVector<EFloat> vector) : base(operationContext, vector)
        {
        }

        public override EFloat this[long rowIndex, long columnIndex]
        {
            get
            {
                if (rowIndex != columnIndex)
                {
                    // Off-diagonal reads never touch the vector.
                    return EFloat.Zero;
                }

                return this.vector[rowIndex];
            }

            set
            {
                // Writing zero off the diagonal is accepted and ignored, which lets generic code
                // write every cell without tripping on this matrix; any nonzero value there
                // throws.
                if (rowIndex != columnIndex && EFloat.Zero.CompareTo(value) != 0)
                {
                    throw new ArgumentException("Only diagonal elements can be changed in a diagonal matrix");
                }

                if (rowIndex == columnIndex)
                {
                    this.vector[rowIndex] = value;
                }
            }
        }
    }
}
