/*
 * Implements vector-times-matrix-from-the-left products, per-column scalar products and block
 * reductions for double and EFloat values. In the sparse kernels, column k's nonzero entries are
 * keyed by row, so target[k] becomes the sum of operand[row] times the entry. Composite-matrix
 * operations resolve their inner operations once in the constructor, from an OperationContext and
 * an OperationInvocation, and Invoke then delegates per column, per block or per term. The Aunf
 * operations cache one kernel product per sparse row in thread-static buffers whose ready flags
 * are cleared at the start of every call. High-precision variants round each multiply and add in
 * the EContext they were built with.
 */
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;
using PeterO.Numbers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using WELSATRO.Analysis.Common.Math.Operations;
using WELSATRO.Analysis.Common.Math.Operations.Marker;

namespace WELSATRO.Analysis.Common.Math.Operations.Implementation
{
    /// <summary>
    /// Computes the left product over a sparse EFloat matrix by splitting its columns into chunks
    /// of blockingFactor columns and running the chunks in parallel. Each chunk writes only its own
    /// target entries, so parallel workers never write the same target index.
    /// </summary>
    class ParallelSparseMatrixOperationsOfHighPrecision :
        IVectorMatrixMultiplyFromLeftOperation<EFloat>,
        IVectorMatrixAccumulateMultiplyFromLeftOperation<EFloat>
    {
        /// <summary>
        /// Number of consecutive columns one parallel work item handles; it divides the column
        /// count, so zero throws DivideByZeroException on the long division.
        /// </summary>
        private readonly long blockingFactor;
        /// <summary>
        /// Precision and rounding applied to every EFloat multiply and add below.
        /// </summary>
        private readonly EContext context;

        public ParallelSparseMatrixOperationsOfHighPrecision(long blockingFactor, EContext context)
        {
            this.blockingFactor = blockingFactor;
            this.context = context;
        }

        /// <summary>
        /// Overwrites target[k] for every column k with the rounded sum over that column's nonzeros
        /// of entry value times the operand element at the entry's row.
        /// </summary>
        void IVectorMatrixMultiplyFromLeftOperation<EFloat>.Invoke(IMatrix<EFloat> @base, IVector<EFloat> operand, IVector<EFloat> target)
        {
            var sparseBase = (ISparseMatrix<EFloat>)@base;
            // Ceiling division: with 10 columns and a blocking factor of 4 this gives 9 / 4 + 1 =
            // 3 chunks covering columns 0-3, 4-7 and 8-9. With 0 columns it yields one chunk whose
            // end is 0, so nothing runs.
            long blocks = (sparseBase.Columns - 1) / blockingFactor + 1;
            // Chunk j covers columns block*blockingFactor up to that start plus blockingFactor,
            // clamped to the column count.
            ParallelUtil.For(0, blocks, delegate(long block)
            {
                long j = block * blockingFactor;
                for (long end = System.Math.Min(j + blockingFactor, sparseBase.Columns), k = j; k < end; k++)
                {
                    EFloat sum = EFloat.Zero;
                    // Walks only the stored nonzeros of column k. element.Key is the row index
                    // used to pick the operand element, so the operand must be at least as long as
                    // the matrix has rows.
                    for (int l = sparseBase.GetNonzeroCount(k), m = 0; m < l; m++)
                    {
                        var element = sparseBase.GetNonzeroElement(k, m);
                        sum = sum.Add(element.Value.Multiply(operand[element.Key], context), context);
                    }
                    // Plain assignment: any earlier content of target[k] is discarded, unlike the
                    // accumulate variant.
                    target[k] = sum;
                }
            });
        }

        /// <summary>
        /// Same column sums as the multiply, but adds sum times scaleFactor onto the existing
        /// target[k] instead of replacing it.
        /// </summary>
        void IVectorMatrixAccumulateMultiplyFromLeftOperation<EFloat>.Invoke(IMatrix<EFloat> @base,
            IVector<EFloat> operand, IVector<EFloat> target, double scaleFactor)
        {
            var sparseBase = (ISparseMatrix<EFloat>)@base;
            long blocks = (sparseBase.Columns - 1) / blockingFactor + 1;
            // EFloat.FromDouble converts the double exactly, so the only rounding of the scale
            // happens in the context-bound multiply.
            EFloat scale = EFloat.FromDouble(scaleFactor);
            ParallelUtil.For(0, blocks, delegate(long block)
            {
                long j = block * blockingFactor;
                for (long end = System.Math.Min(j + blockingFactor, sparseBase.Columns), k = j; k < end; k++)
                {
                    EFloat sum = EFloat.Zero;
                    for (int l = sparseBase.GetNonzeroCount(k), m = 0; m < l; m++)
                    {
                        var element = sparseBase.GetNonzeroElement(k, m);
                        sum = sum.Add(element.Value.Multiply(operand[element.Key], context), context);
                    }
                    // The product and the addition are each rounded in the context. For example,
                    // with target[k]=1, sum=3 and scale 0.5, the result is 2.5.
                    target[k] = target[k].Add(sum.Multiply(scale, context), context);
                }
            });
        }
    }

    /// <summary>
    /// Scalar product with a column of a NormalizedLinearSystemWrapper: the last column is computed
    /// directly and all other columns are forwarded to the wrapped original matrix.
    /// </summary>
    class NormalizedLinearSystemScalarProductWithColumnOperation : IVectorMatrixScalarProductWithColumnOperation<double>
    {
        private readonly IVectorMatrixScalarProductWithColumnOperation<double> innerOperation;

        public NormalizedLinearSystemScalarProductWithColumnOperation(OperationContext context,
            ref OperationInvocation invocation)
        {
            var @base = invocation.GetBase<NormalizedLinearSystemWrapper>();
            // Resolved once against OriginalMatrix and the invocation's operand, so later Invoke
            // calls must pass a wrapper whose original matrix fits this resolved operation.
            innerOperation = context.GetOperation<IVectorMatrixScalarProductWithColumnOperation<double>>(
                OperationName.VectorMatrixScalarProductWithColumn, (IOperable)@base.OriginalMatrix, invocation.Operand, null);
        }

        public double Invoke(IMatrix<double> @base, IVector<double> operand, long columnIndex)
        {
            var b = (NormalizedLinearSystemWrapper)@base;
            // The wrapper's final column is not stored in the original matrix. Its product depends
            // only on the operand and the IsStrict flag.
            if (columnIndex == @base.Columns - 1)
            {
                return NormalizedLinearSystemOperations.ScalarProductWithLastColumn(b.IsStrict, operand);
            }
            else
            {
                // Column indices are passed through unchanged, so wrapper column c below the last
                // one maps to column c of the original matrix.
                return innerOperation.Invoke(b.OriginalMatrix, operand, columnIndex);
            }
        }
    }

    /// <summary>
    /// Shared base for column scalar products over block matrices. It pre-resolves one inner
    /// operation per (row block, column block) pair, and subclasses choose how the per-row-block
    /// results are combined.
    /// </summary>
    abstract class BlockScalarProductWithColumnOperation<T> : IVectorMatrixScalarProductWithColumnOperation<T>
    {
        /// <summary>
        /// Indexed by [row block, column block]. Only column-block indices below
        /// ColumnBlockLengths.Count are filled.
        /// </summary>
        private readonly IVectorMatrixScalarProductWithColumnOperation<T>[,] innerOperations;

        protected BlockScalarProductWithColumnOperation(OperationContext context,
            ref OperationInvocation invocation)
        {
            var blocks = invocation.GetBase<IBlockMatrix<T>>();
            int rowB = blocks.RowBlockLengths.Count;
            int columnB = blocks.ColumnBlockLengths.Count;
            innerOperations = new IVectorMatrixScalarProductWithColumnOperation<T>[rowB, blocks.Columns];
            // Splits the operand into pieces matching the matrix's row blocks, so block (i, j) is
            // paired with operand piece i when its inner operation is resolved.
            var blockVector = invocation.GetOperand<IVector<T>>().Split(blocks.RowBlockLengths.ToArray());
            for (int i = 0; i < rowB; i++)
            {
                var v = (IOperable)blockVector.GetBlock(i);
                for (int j = 0; j < columnB; j++)
                {
                    var b = (IOperable)blocks.GetBlock(i, j);
                    // Each inner operation is chosen for the concrete types of block (i, j) and
                    // operand piece i, which lets different blocks use different implementations.
                    innerOperations[i, j] = context.GetOperation<IVectorMatrixScalarProductWithColumnOperation<T>>(
                        OperationName.VectorMatrixScalarProductWithColumn, b, v, null);
                }
            }
        }

        public abstract T Invoke(IMatrix<T> @base, IVector<T> operand, long columnIndex);

        /// <summary>
        /// Computes the contribution of one row block to a column. The block's own column index and
        /// the operand piece for blockRow are passed to the inner operation resolved for that pair.
        /// </summary>
        protected T ScalarProductWithBlock(IBlockMatrix<T> @base, IBlockVector<T> operand,
            int blockRow, int blockColumn, long columnIndexInBlock)
        {
            var matrix = @base.GetBlock(blockRow, blockColumn);
            return innerOperations[blockRow, blockColumn].Invoke(matrix,
                operand.GetBlock(blockRow), columnIndexInBlock);
        }
    }

    class ParallelBlockScalarProductWithColumnOperationOfDouble : BlockScalarProductWithColumnOperation<double>
    {
        public ParallelBlockScalarProductWithColumnOperationOfDouble(OperationContext context,
            ref OperationInvocation invocation) : base(context, ref invocation)
        {
        }

        /// <summary>
        /// Splits a global column into its column block and in-block index. It then sums the
        /// contributions of all row blocks in parallel through ParallelUtil.Sum.
        /// </summary>
        public override double Invoke(IMatrix<double> @base, IVector<double> operand, long columnIndex)
        {
            long columnIndexInBlock;
            var blockBase = (IBlockMatrix<double>)@base;
            // Reuses the operand's existing blocking when it is already a block vector; otherwise
            // splits it by the matrix's row block lengths so that piece i matches row block i.
            var blockOperand = (operand as IBlockVector<double>) ?? operand.Split(blockBase.RowBlockLengths.ToArray());
            // The out parameter receives the column's index inside the returned column block,
            // which is the index each block-level product needs.
            int blockColumn = blockBase.GetColumnBlockIndex(columnIndex, out columnIndexInBlock);
            return ParallelUtil.Sum(0, blockBase.RowBlockLengths.Count, delegate(int row)
            {
                return ScalarProductWithBlock(blockBase, blockOperand, row, blockColumn, columnIndexInBlock);
            });
        }
    }

    class SequentialBlockScalarProductWithColumnOperationOfDouble : BlockScalarProductWithColumnOperation<double>
    {
        public SequentialBlockScalarProductWithColumnOperationOfDouble(OperationContext context,
            ref OperationInvocation invocation) : base(context, ref invocation)
        {
        }

        /// <summary>
        /// Sequential counterpart of the parallel block column product: visits row blocks in order
        /// and sums their contributions with compensated summation.
        /// </summary>
        public override double Invoke(IMatrix<double> @base, IVector<double> operand, long columnIndex)
        {
            var blockBase = (IBlockMatrix<double>)@base;
            var v = (operand as IBlockVector<double>) ?? operand.Split(blockBase.RowBlockLengths.ToArray());
            long columnIndexInBlock;
            int blockColumn = blockBase.GetColumnBlockIndex(columnIndex, out columnIndexInBlock);
            // err carries the low-order part that Kahan summation recovers from each addition;
            // both start at zero for an empty block list, which returns 0.
            double sum = 0, err = 0;
            for (int i = 0; i < blockBase.RowBlockLengths.Count; i++)
            {
                MathUtil.KahanSum(ScalarProductWithBlock(blockBase, v, i, blockColumn, columnIndexInBlock),
                    ref sum, ref err);
            }
            // Folds the accumulated compensation back into the running sum for the final result.
            return sum + err;
        }
    }

    /// <summary>
    /// Scalar product with a column of a weighted sum of matrices: the result is the sum over terms
    /// of the weight times that term's own column product.
    /// </summary>
    class SequentialLinearCombinationMatrixScalarProductWithColumnOperationOfDouble :
        IVectorMatrixScalarProductWithColumnOperation<double>
    {
        private readonly IVectorMatrixScalarProductWithColumnOperation<double>[] innerOperations;

        public SequentialLinearCombinationMatrixScalarProductWithColumnOperationOfDouble(OperationContext context,
            ref OperationInvocation invocation)
        {
            var terms = invocation.GetBase<ILinearCombinationMatrix<double>>().Terms;
            innerOperations = new IVectorMatrixScalarProductWithColumnOperation<double>[terms.Count];
            for (int i = 0; i < terms.Count; i++)
            {
                // One inner operation per term, in term order. Invoke indexes them by the same
                // position, so the terms must match in count and order those present at
                // construction.
                innerOperations[i] = context.GetOperation<IVectorMatrixScalarProductWithColumnOperation<double>>(
                    OperationName.VectorMatrixScalarProductWithColumn, (IOperable)terms[i].Matrix, invocation.Operand, null);
            }
        }

        public double Invoke(IMatrix<double> @base, IVector<double> operand, long columnIndex)
        {
            var linear = (ILinearCombinationMatrix<double>)@base;
            double sum = 0;
            var terms = linear.Terms;
            for (int i = 0; i < terms.Count; i++)
            {
                double value = innerOperations[i].Invoke(terms[i].Matrix, operand, columnIndex);
                // Plain summation without compensation: for terms with weights 2 and -1 and column
                // products 3 and 4, the result is 2*3 - 1*4 = 2.
                sum = sum + value * terms[i].Weight;
            }
            return sum;
        }
    }

    /// <summary>
    /// Strips split wrappers from both the matrix and the vector, then delegates the column product
    /// to the operation resolved for the unwrapped objects.
    /// </summary>
    class UnwrapSplitWrapperScalarProductWithColumnOperation<T> :
        IVectorMatrixScalarProductWithColumnOperation<T>
    {
        private readonly IVectorMatrixScalarProductWithColumnOperation<T> innerOperation;

        public UnwrapSplitWrapperScalarProductWithColumnOperation(OperationContext context,
            ref OperationInvocation invocation)
        {
            // Resolving against the unwrapped objects picks an inner operation for their concrete
            // types rather than for the wrapper types.
            var b = (IOperable)UnwrapSplitWrapperOperations<T>.Unwrap(invocation.GetBase<IMatrix<T>>());
            var o = (IOperable)UnwrapSplitWrapperOperations<T>.Unwrap(invocation.GetOperand<IVector<T>>());
            innerOperation = context.GetOperation<IVectorMatrixScalarProductWithColumnOperation<T>>(
                OperationName.VectorMatrixScalarProductWithColumn, b, o, null);
        }

        public T Invoke(IMatrix<T> @base, IVector<T> operand, long columnIndex)
        {
            // Unwraps again on every call, because Invoke receives the wrapped objects while the
            // inner operation expects the unwrapped ones.
            var b = UnwrapSplitWrapperOperations<T>.Unwrap(@base);
            var v = UnwrapSplitWrapperOperations<T>.Unwrap(operand);
            return innerOperation.Invoke(b, v, columnIndex);
        }
    }

    /// <summary>
    /// Left product with an AunfMatrix of doubles, built from a sparse matrix a and a dense-block
    /// matrix k. Target block j (k.Columns long) is the sum, over a's nonzeros (row i, value w) in
    /// column j, of w times operand block i (k.Rows long) multiplied by k.
    /// </summary>
    class SequentialAunfMatrixOperationsOfDouble :
        IVectorMatrixMultiplyFromLeftOperation<double>,
        IVectorMatrixAccumulateMultiplyFromLeftOperation<double>
    {
        /// <summary>
        /// Per-thread cache of the product of operand block i with k, indexed by a's row i. It is
        /// shared by every instance on the same thread and kept between calls to reuse allocations.
        /// </summary>
        [ThreadStatic]
        private static BufferHolder<double>[] buffers;

        /// <summary>
        /// Bit i is set once row i's cached product has been computed in the current call. It is
        /// cleared at the start of every call, so stale products from a previous operand are never
        /// reused.
        /// </summary>
        [ThreadStatic]
        private static BitArray bufferReady;

        /// <summary>
        /// Ensures a buffer slot and a ready flag exist for every row of a. It grows the buffer
        /// array when needed, keeping existing holders, and always leaves every ready flag false.
        /// </summary>
        private static void AllocateBufferRows(long rows)
        {
            if (buffers == null)
            {
                buffers = new BufferHolder<double>[rows];
                bufferReady = new BitArray((int)rows);
            }
            else if (rows > buffers.GetLength(0))
            {
                var newBuffer = new BufferHolder<double>[rows];
                buffers.CopyTo(newBuffer, 0);
                buffers = newBuffer;
                // A fresh BitArray starts all false, which also serves as the reset for the grown
                // array.
                bufferReady = new BitArray((int)rows);
            }
            else
            {
                // Same-size or smaller requests reuse the arrays; only the flags are cleared.
                bufferReady.SetAll(false);
            }
        }

        /// <summary>
        /// Lazily creates row's holder and sizes it to length before returning its partial view,
        /// which the kernel multiply then fills.
        /// </summary>
        private static IVector<double> GetBuffer(long row, long length)
        {
            if (buffers[row] == null)
            {
                buffers[row] = new BufferHolder<double>();
            }
            buffers[row].Allocate(length);
            return buffers[row].Partial;
        }

        void IVectorMatrixMultiplyFromLeftOperation<double>.Invoke(IMatrix<double> @base,
            IVector<double> operand, IVector<double> target)
        {
            // Clears the target to the matrix's column count first, because every block below is
            // accumulated into rather than assigned.
            target.Clear(@base.Columns);
            var matrix = (AunfMatrix<double>)@base;
            var a = matrix.SparseMatrix;
            var k = matrix.KroneckerMatrix;
            AllocateBufferRows(a.Rows);
            // Full-length flexible views whose window is later moved with SetPartial. The kernel
            // operation is resolved once on these views and then reused for every window.
            var kOp = operand.GetFlexiblePartial(0, operand.Length, 1);
            var kTarget = target.GetFlexiblePartial(0, target.Length, 1);
            // The kernel operation comes from k's own OperationContext, so its implementation is
            // picked for k's concrete type.
            var kernelMultiply = ((AbstractMatrix<double>)k).OperationContext.GetOperation<IVectorMatrixMultiplyFromLeftOperation<double>>(
                OperationName.VectorMatrixMultiplyFromLeft, (IOperable)k, (IOperable)kOp, (IOperable)kTarget);
            for (int j = 0; j < a.Columns; j++)
            {
                // Moves the target window to block j: with k.Columns = 3 and j = 2 it covers
                // elements 6 to 8.
                kTarget.SetPartial(j * k.Columns, k.Columns, 1);
                for (int n = a.GetNonzeroCount(j), i = 0; i < n; i++)
                {
                    // Each nonzero's key is a row of a. Its cached kernel product, weighted by the
                    // entry value, is accumulated into the current target window.
                    var pair = a.GetNonzeroElement(j, i);
                    int index = (int)pair.Key;
                    // The kernel product for a row is computed at most once per call, even when
                    // that row has nonzeros in many columns of a.
                    if (!bufferReady[index])
                    {
                        var buffer = GetBuffer(index, kTarget.Length);
                        // Points the operand window at block index: with k.Rows = 4 and index 2 it
                        // covers elements 8 to 11. The kernel result goes into the row's buffer,
                        // not directly into the target.
                        kOp.SetPartial(index * k.Rows, k.Rows, 1);
                        kernelMultiply.Invoke(k, kOp, buffer);
                        bufferReady[index] = true;
                    }
                    ((IVector<double>)buffers[index].Partial).Accumulate(kTarget, pair.Value);
                }
            }
        }

        /// <summary>
        /// Like the multiply, but without clearing the target, and each weight is scaleFactor times
        /// the entry value, so the scaled product is added onto existing target contents.
        /// </summary>
        void IVectorMatrixAccumulateMultiplyFromLeftOperation<double>.Invoke(IMatrix<double> @base,
            IVector<double> operand, IVector<double> target, double scaleFactor)
        {
            var matrix = (AunfMatrix<double>)@base;
            var a = matrix.SparseMatrix;
            var k = matrix.KroneckerMatrix;
            AllocateBufferRows(a.Rows);
            var kOp = operand.GetFlexiblePartial(0, operand.Length, 1);
            var kTarget = target.GetFlexiblePartial(0, target.Length, 1);
            var kernelMultiply = ((AbstractMatrix<double>)k).OperationContext.GetOperation<IVectorMatrixMultiplyFromLeftOperation<double>>(
                OperationName.VectorMatrixMultiplyFromLeft, (IOperable)k, (IOperable)kOp, (IOperable)kTarget);
            for (int j = 0; j < a.Columns; j++)
            {
                kTarget.SetPartial(j * k.Columns, k.Columns, 1);
                for (int n = a.GetNonzeroCount(j), i = 0; i < n; i++)
                {
                    // The accumulation weight here is scaleFactor * pair.Value computed in double
                    // arithmetic.
                    var pair = a.GetNonzeroElement(j, i);
                    int index = (int)pair.Key;
                    if (!bufferReady[index])
                    {
                        var buffer = GetBuffer(index, kTarget.Length);
                        kOp.SetPartial(index * k.Rows, k.Rows, 1);
                        kernelMultiply.Invoke(k, kOp, buffer);
                        bufferReady[index] = true;
                    }
                    ((IVector<double>)buffers[index].Partial).Accumulate(kTarget, scaleFactor * pair.Value);
                }
            }
        }
    }

    /// <summary>
    /// EFloat form of the Aunf left product, with the same block structure, per-thread row cache
    /// and call-order rules as the double version.
    /// </summary>
    class SequentialAunfMatrixOperationsOfHighPrecision :
        IVectorMatrixMultiplyFromLeftOperation<EFloat>,
        IVectorMatrixAccumulateMultiplyFromLeftOperation<EFloat>
    {
        [ThreadStatic]
        private static BufferHolder<EFloat>[] buffers;

        [ThreadStatic]
        private static BitArray bufferReady;

        /// <summary>
        /// Used only to round the product of scale and entry value in the accumulate variant.
        /// </summary>
        private readonly EContext context;

        public SequentialAunfMatrixOperationsOfHighPrecision(EContext context)
        {
            this.context = context;
        }

        private static void AllocateBufferRows(long rows)
        {
            if (buffers == null)
            {
                buffers = new BufferHolder<EFloat>[rows];
                bufferReady = new BitArray((int)rows);
            }
            else if (rows > buffers.GetLength(0))
            {
                var newBuffer = new BufferHolder<EFloat>[rows];
                buffers.CopyTo(newBuffer, 0);
                buffers = newBuffer;
                bufferReady = new BitArray((int)rows);
            }
            else
            {
                bufferReady.SetAll(false);
            }
        }

        private static IVector<EFloat> GetBuffer(long row, long length)
        {
            if (buffers[row] == null)
            {
                buffers[row] = new BufferHolder<EFloat>();
            }
            buffers[row].Allocate(length);
            return buffers[row].Partial;
        }

        void IVectorMatrixMultiplyFromLeftOperation<EFloat>.Invoke(IMatrix<EFloat> @base,
            IVector<EFloat> operand, IVector<EFloat> target)
        {
            // Clearing first makes the weighted accumulation below produce the product rather than
            // add to old values.
            target.Clear(@base.Columns);
            var matrix = (AunfMatrix<EFloat>)@base;
            var a = matrix.SparseMatrix;
            var k = matrix.KroneckerMatrix;
            AllocateBufferRows(a.Rows);
            var kOp = operand.GetFlexiblePartial(0, operand.Length, 1);
            var kTarget = target.GetFlexiblePartial(0, target.Length, 1);
            var kernelMultiply = ((AbstractMatrix<EFloat>)k).OperationContext.GetOperation<IVectorMatrixMultiplyFromLeftOperation<EFloat>>(
                OperationName.VectorMatrixMultiplyFromLeft, (IOperable)k, (IOperable)kOp, (IOperable)kTarget);
            for (int j = 0; j < a.Columns; j++)
            {
                kTarget.SetPartial(j * k.Columns, k.Columns, 1);
                for (int n = a.GetNonzeroCount(j), i = 0; i < n; i++)
                {
                    var pair = a.GetNonzeroElement(j, i);
                    int index = (int)pair.Key;
                    if (!bufferReady[index])
                    {
                        var buffer = GetBuffer(index, kTarget.Length);
                        kOp.SetPartial(index * k.Rows, k.Rows, 1);
                        kernelMultiply.Invoke(k, kOp, buffer);
                        bufferReady[index] = true;
                    }
                    ((IVector<EFloat>)buffers[index].Partial).Accumulate(kTarget, pair.Value.ToDouble());
                }
            }
        }

        void IVectorMatrixAccumulateMultiplyFromLeftOperation<EFloat>.Invoke(IMatrix<EFloat> @base,
            IVector<EFloat> operand, IVector<EFloat> target, double scaleFactor)
        {
            var matrix = (AunfMatrix<EFloat>)@base;
            var a = matrix.SparseMatrix;
            var k = matrix.KroneckerMatrix;
            // Exact conversion of the scale factor. It is multiplied with each entry value in the
            // context before that product is reduced to a double weight.
            var scale = EFloat.FromDouble(scaleFactor);
            AllocateBufferRows(a.Rows);
            var kOp = operand.GetFlexiblePartial(0, operand.Length, 1);
            var kTarget = target.GetFlexiblePartial(0, target.Length, 1);
            var kernelMultiply = ((AbstractMatrix<EFloat>)k).OperationContext.GetOperation<IVectorMatrixMultiplyFromLeftOperation<EFloat>>(
                OperationName.VectorMatrixMultiplyFromLeft, (IOperable)k, (IOperable)kOp, (IOperable)kTarget);
            for (int j = 0; j < a.Columns; j++)
            {
                kTarget.SetPartial(j * k.Columns, k.Columns, 1);
                for (int n = a.GetNonzeroCount(j), i = 0; i < n; i++)
                {
                    // The weight is scale times the entry, rounded in the context and then
                    // converted to double; the target is not cleared first.
                    var pair = a.GetNonzeroElement(j, i);
                    int index = (int)pair.Key;
                    if (!bufferReady[index])
                    {
                        var buffer = GetBuffer(index, kTarget.Length);
                        kOp.SetPartial(index * k.Rows, k.Rows, 1);
                        kernelMultiply.Invoke(k, kOp, buffer);
                        bufferReady[index] = true;
                    }
                    ((IVector<EFloat>)buffers[index].Partial).Accumulate(kTarget, scale.Multiply(pair.Value, context).ToDouble());
                }
            }
        }
    }

    /// <summary>
    /// Block-wise reductions on EFloat vectors: each block's result is summed in block order with
    /// compensated summation rounded in the stored context.
    /// </summary>
    class SequentialBlockOperationsOfHighPrecision :
        SequentialBlockOperations<EFloat>,
        IVectorScalarProductOperation<EFloat>,
        IVectorSumElementsOperation<EFloat>,
        IVectorL1NormOperation<EFloat>
    {
        private readonly EContext context;

        public SequentialBlockOperationsOfHighPrecision(EContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// Splits the operand to the base's block lengths, so block i of each side has the same
        /// length, then Kahan-sums the per-block scalar products.
        /// </summary>
        EFloat IVectorScalarProductOperation<EFloat>.Invoke(IVector<EFloat> @base, IVector<EFloat> operand)
        {
            var baseBlocks = (IBlockVector<EFloat>)@base;
            var operandBlocks = operand.Split(baseBlocks.BlockLengths.ToArray());
            EFloat sum = EFloat.Zero;
            EFloat err = EFloat.Zero;
            for (int i = 0; i < baseBlocks.BlockLengths.Count; i++)
            {
                MathUtil.KahanSum(baseBlocks.GetBlock(i).ScalarProduct(operandBlocks.GetBlock(i)),
                    context, ref sum, ref err);
            }
            // Adds the remaining compensation term to the sum; for a vector with no blocks both
            // are zero and the result is zero.
            return sum.Add(err, context);
        }

        /// <summary>
        /// Total of all elements as the compensated sum of each block's own element sum.
        /// </summary>
        EFloat IVectorSumElementsOperation<EFloat>.Invoke(IVector<EFloat> @base)
        {
            var blocks = (IBlockVector<EFloat>)@base;
            EFloat sum = EFloat.Zero;
            EFloat err = EFloat.Zero;
            for (int i = 0; i < blocks.BlockLengths.Count; i++)
            {
                MathUtil.KahanSum(blocks.GetBlock(i).Sum(), context, ref sum, ref err);
            }
            return sum.Add(err, context);
        }

        /// <summary>
        /// L1 norm as the compensated sum of the per-block L1 norms. It equals the norm of the
        /// whole vector because absolute values are summed elementwise across blocks.
        /// </summary>
        EFloat IVectorL1NormOperation<EFloat>.Invoke(IVector<EFloat> @base)
        {
            var blocks = (IBlockVector<EFloat>)@base;
            EFloat sum = EFloat.Zero;
            EFloat err = EFloat.Zero;
            for (int i = 0; i < blocks.BlockLengths.Count; i++)
            {
                MathUtil.KahanSum(blocks.GetBlock(i).L1Norm(), context, ref sum, ref err);
            }
            return sum.Add(err, context);
        }
    }
}
