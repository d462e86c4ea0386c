/*
 * Three read-only vectors that hold 1 at one index and 0 elsewhere: one for double, one for
 * Expression with caller-supplied one and zero nodes, and one for EFloat. Each stores only its
 * length and the nonzero index and computes elements on demand in the indexer. Writes throw
 * NotSupportedException. Clone builds another instance with the same parameters, so a clone is
 * read-only too.
 */
using WELSATRO.Analysis.Common.Math.Operations;
using ZetaModelChecker.TemporalLogics.Common.ExpressionTree;
using PeterO.Numbers;

namespace WELSATRO.Analysis.Common.Math.Vector {
	// represents a vector with 0 everywhere except for one single 1
	internal class IdentityVector : AbstractVector<double> {
		private readonly long length;
		private readonly long nonzeroIndex;

		public IdentityVector(OperationContext operationContext, long length, long nonzeroIndex) : base(operationContext) {
			this.length = length;
			this.nonzeroIndex = nonzeroIndex;
		}

		public override long Length => length;

		public long NonzeroIndex => nonzeroIndex;

		public override double this[long index] {
			// An index outside 0..length-1 is not checked and reads 0, and a nonzeroIndex outside
			// that range yields an all-zero vector.
			get { return index == nonzeroIndex ? 1 : 0; }
			set { throw new System.NotSupportedException(); }
		}

		public override IVector<double> Clone() => new IdentityVector(OperationContext, Length, NonzeroIndex);
	}

	/// <summary>
	/// Unlike the other two this type is public, and its element values come from the caller, so
	/// one and zero may be any Expression nodes.
	/// </summary>
	public class IdentityVectorOfExpression : AbstractVector<Expression> {
		private readonly Expression one;
		private readonly Expression zero;

		public IdentityVectorOfExpression(OperationContext operationContext, long length, long nonzeroIndex, Expression one, Expression zero) : base(operationContext) {
			this.one = one;
			this.zero = zero;
			// Get-only auto-properties can be assigned only in the constructor, so Length and
			// NonzeroIndex stay fixed afterwards.
			this.Length = length;
			this.NonzeroIndex = nonzeroIndex;
		}

		public override long Length { get; }

		public long NonzeroIndex { get; }

		public override Expression this[long index] {
			get { return index == NonzeroIndex ? one : zero; }
			set { throw new System.NotSupportedException(); }
		}

		/// <summary>
		/// The clone shares the same one and zero node instances.
		/// </summary>
		public override IVector<Expression> Clone() => new IdentityVectorOfExpression(OperationContext, Length, NonzeroIndex, one, zero);
	}


	internal class IdentityVectorOfHighPrecision : AbstractVector<EFloat> {
		private readonly long length;
		private readonly long nonzeroIndex;

		public IdentityVectorOfHighPrecision(OperationContext operationContext, long length, long nonzeroIndex) : base(operationContext) {
			this.length = length;
			this.nonzeroIndex = nonzeroIndex;
		}

		public override long Length => length;

		public long NonzeroIndex => nonzeroIndex;

		public override EFloat this[long index] {
			// EFloat.One and EFloat.Zero are the library's exact values for 1 and 0.
			get { return index == nonzeroIndex ? EFloat.One : EFloat.Zero; }
			set { throw new System.NotSupportedException(); }
		}

		public override IVector<EFloat> Clone() => new IdentityVectorOfHighPrecision(OperationContext, Length, NonzeroIndex);
	}
}
