/*
 * Pairs a matrix with a double weight. Equality and the hash code cover both the matrix, through
 * its own Equals and GetHashCode, and the weight.
 */
using WELSATRO.Analysis.Common.Math.Matrix;

namespace WELSATRO.Analysis.Common.Math.Matrix
{
    class WeightedMatrix<T> : IWeightedMatrix<T>
    {
        readonly IMatrix<T> matrix;

        public IMatrix<T> Matrix
        {
            get { return matrix; }
        }

        /// <summary>
        /// Weight can be changed, and changing it changes the hash code of an instance that is
        /// already stored in a hash-based collection.
        /// </summary>
        public virtual double Weight { get; set; }

        internal WeightedMatrix(IMatrix<T> matrix, double weight)
        {
            this.matrix = matrix;
            Weight = weight;
        }

        protected bool Equals(WeightedMatrix<T> other)
        {
            return Equals(matrix, other.matrix) && Weight.Equals(other.Weight);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires the exact same runtime type, so a subclass instance never equals a base
            // instance, and Equals stays symmetric.
            if (obj.GetType() != this.GetType()) return false;
            return Equals((WeightedMatrix<T>)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Multiplying by 397 spreads the matrix hash before the XOR with the weight's
                // hash; unchecked lets the product wrap around instead of throwing.
                return ((matrix != null ? matrix.GetHashCode() : 0) * 397) ^ Weight.GetHashCode();
            }
        }
    }
}
