using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Operations;

namespace WELSATRO.Analysis.Common.Math.Vector {
	/// <summary>
	/// Represents a diagonal of a square matrix.
	/// Modifications to this matrix also affect the original matrix.
	/// </summary>
	internal sealed class MatrixDiagonalVector<T> : AbstractVector<T> {
		private readonly IMatrix<T> matrix;

		public IMatrix<T> Matrix => matrix;

		public MatrixDiagonalVector(OperationContext operationContext, IMatrix<T> matrix) : base(operationContext) {
			this.matrix = matrix;
		}

		/// <summary>
		/// Assumes a square matrix, because the length is taken from Rows alone.
		/// </summary>
		public override long Length => matrix.Rows;

		public override T this[long index] {
			// Element i is matrix[i, i]. Writes change the matrix itself.
			get { return matrix[index, index]; }
			set { matrix[index, index] = value; }
		}
	}
}
