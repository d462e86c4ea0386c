using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Operations;

namespace WELSATRO.Analysis.Common.Math.Vector {
	// represents a row of a matrix
	// modifications of the vector will modify the original matrix
	internal sealed class MatrixRowVector<T> : AbstractVector<T> {
		private readonly IMatrix<T> matrix;
		private readonly long rowIndex;

		public IMatrix<T> Matrix => matrix;

		public MatrixRowVector(OperationContext operationContext, IMatrix<T> matrix, long rowIndex) : base(operationContext) {
			this.matrix = matrix;
			this.rowIndex = rowIndex;
		}

		/// <summary>
		/// The length is the column count, read from the matrix at every call.
		/// </summary>
		public override long Length => matrix.Columns;

		/// <summary>
		/// The index selects the column within the fixed row. Writes go to the matrix.
		/// </summary>
		public override T this[long index] {
			get { return matrix[rowIndex, index]; }
			set { matrix[rowIndex, index] = value; }
		}
	}
}
