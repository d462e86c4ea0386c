/*
 * Exposes one column of a matrix as a vector. Its length is the matrix row count, and index i maps
 * to row i of the fixed column, so reads and writes go straight to the matrix. The column index is
 * not checked here.
 */
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Operations;

namespace WELSATRO.Analysis.Common.Math.Vector {
	// represents a column of a matrix
	// modifications of the vector will modify the original matrix
	internal sealed class MatrixColumnVector<T> : AbstractVector<T> {
		private readonly IMatrix<T> matrix;
		private readonly long columnIndex;

		public IMatrix<T> Matrix => matrix;
		public long ColumnIndex => columnIndex;

		public MatrixColumnVector(OperationContext operationContext, IMatrix<T> matrix, long columnIndex) : base(operationContext) {
			this.matrix = matrix;
			this.columnIndex = columnIndex;
		}

		public override long Length => matrix.Rows;

		public override T this[long index] {
			get { return matrix[index, columnIndex]; }
			set { matrix[index, columnIndex] = value; }
		}
	}
}
