/*
 * Dispatches vector and matrix operations through a compiled decision tree. Each public operation
 * method packs its name and arguments into an OperationInvocation and asks the tree for an
 * implementation object. It then casts that object to the matching operation interface and invokes
 * it. The tree is compiled from an IDecisionExpressionSource by Decisions.Compile; with no source
 * it is a shared fallback that throws on every lookup. Push and Pop swap the active tree through a
 * stack and are meant to be called in matched pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using WELSATRO.Analysis.Common.Math.Exceptions;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Operations.Marker;
using WELSATRO.Analysis.Common.Math.Operations.Implementation;
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Common.Math.Operations {
    public class OperationContext {
        /// <summary>
        /// Shared fallback tree, created on the first Configure(null) and reused afterwards; it
        /// throws OperationNotSupportedException for any invocation.
        /// </summary>
        private static DecisionTree defaultDecisionTree;

        /// <summary>
        /// Tree consulted by GetOperation; replaced by Configure, Push and Pop.
        /// </summary>
        private DecisionTree decisionTree;

        public static OperationContext Default { get; private set; }

        static OperationContext() {
            // The static constructor runs before the type is first used, so Default is built with
            // the parallel configuration before any caller can read it.
            OperationContext.Default = new OperationContext(OperationConfigurations.Parallel());
        }

        /// <summary>
        /// Trees saved by Push, restored last-in-first-out by Pop.
        /// </summary>
        private Stack<DecisionTree> stack = new Stack<DecisionTree>();

        /// <summary>
        /// Starts on the throwing fallback tree until Configure or Push supplies decisions.
        /// </summary>
        public OperationContext() : this(null) {
        }

        public OperationContext(IDecisionExpressionSource decisions) {
            this.Configure(decisions);
        }

        /// <summary>
        /// A null source selects the fallback tree; any other source is compiled against this
        /// context.
        /// </summary>
        public void Configure(IDecisionExpressionSource decisions) {
            this.decisionTree = (decisions == null)
                ? (OperationContext.defaultDecisionTree ?? (OperationContext.defaultDecisionTree = new DecisionTree((ref OperationInvocation oi) => {
                    throw new OperationNotSupportedException("No decision tree is configured.");
                })))
                : Decisions.Compile(this, decisions);
        }

        /// <summary>
        /// Saves the current tree first and then compiles the new one. Each Push needs one later
        /// Pop to get back to the saved tree.
        /// </summary>
        public void Push(IDecisionExpressionSource decisions) {
            this.stack.Push(this.decisionTree);
            this.Configure(decisions);
        }

        /// <summary>
        /// Restores the tree saved by the most recent Push; Stack.Pop throws
        /// InvalidOperationException when no Push is pending.
        /// </summary>
        public void Pop() {
            this.decisionTree = this.stack.Pop();
        }

        /// <summary>
        /// The tree returns an implementation object for the invocation. If that object does not
        /// implement T, the as-cast yields null and OperationNotSupportedException is thrown.
        /// Operand and target default to null for operations with fewer arguments, such as Sum or
        /// Clear.
        /// </summary>
        public T GetOperation<T>(OperationName operationName, IOperable @base, IOperable operand = null, IOperable target = null) where T : class {
            var operationInvocation = new OperationInvocation(operationName, @base, operand, target);
            return (this.decisionTree.Invoke(ref operationInvocation) as T) ?? throw new OperationNotSupportedException("Operation object does not support selected operation.");
        }

        public void Add<T>(IVector<T> @base, IVector<T> operand, IVector<T> target, double scaleFactor) {
            // Each argument is cast to IOperable so the tree can inspect it. An argument that does
            // not implement IOperable throws InvalidCastException here, before any lookup.
            var operation = this.GetOperation<IVectorAddOperation<T>>(OperationName.VectorAdd, (IOperable)@base, (IOperable)operand, (IOperable)target);
            operation.Invoke(@base, operand, target, scaleFactor);
        }

        public void Scale<T>(IVector<T> @base, IVector<T> target, double scaleFactor) {
            // Scale and Accumulate take no operand, so target is passed by name and Operand stays
            // null in the invocation.
            var operation = this.GetOperation<IVectorScaleOperation<T>>(OperationName.VectorScale, (IOperable)@base, target: (IOperable)target);
            operation.Invoke(@base, target, scaleFactor);
        }

        public void Accumulate<T>(IVector<T> @base, IVector<T> target, double scaleFactor) {
            var operation = this.GetOperation<IVectorAccumulateOperation<T>>(OperationName.VectorAccumulate, (IOperable)@base, target: (IOperable)target);
            operation.Invoke(@base, target, scaleFactor);
        }

        public void ElementwiseMultiply<T>(IVector<T> @base, IVector<T> operand, IVector<T> target) {
            var operation = this.GetOperation<IVectorElementwiseMultiplyOperation<T>>(OperationName.VectorElementwiseMultiply, (IOperable)@base, (IOperable)operand, (IOperable)target);
            operation.Invoke(@base, operand, target);
        }

        public void AccumulateElementwiseMultiply<T>(IVector<T> @base, IVector<T> operand, IVector<T> target, double scaleFactor) {
            var operation = this.GetOperation<IVectorAccumulateElementwiseMultiplyOperation<T>>(OperationName.VectorAccumulateElementwiseMultiply, (IOperable)@base, (IOperable)operand, (IOperable)target);
            operation.Invoke(@base, operand, target, scaleFactor);
        }

        public void Clear<T>(IVector<T> @base) {
            var operation = this.GetOperation<IVectorClearOperation<T>>(OperationName.VectorClear, (IOperable)@base);
            operation.Invoke(@base);
        }

        public void Clear<T>(IVector<T> @base, long length) {
            // A prefix clear has its own operation name, so the tree can pick a different
            // implementation than for a full clear.
            var operation = this.GetOperation<IVectorClearFirstNOperation<T>>(OperationName.VectorClearFirstN, (IOperable)@base);
            operation.Invoke(@base, length);
        }

        public void Add<T>(IMatrix<T> @base, IMatrix<T> operand, IMatrix<T> target, double scaleFactor) {
            var operation = this.GetOperation<IMatrixAddOperation<T>>(OperationName.MatrixAdd, (IOperable)@base, (IOperable)operand, (IOperable)target);
            operation.Invoke(@base, operand, target, scaleFactor);
        }

        public void Scale<T>(IMatrix<T> @base, IMatrix<T> target, double scaleFactor) {
            var operation = this.GetOperation<IMatrixScaleOperation<T>>(OperationName.MatrixScale, (IOperable)@base, target: (IOperable)target);
            operation.Invoke(@base, target, scaleFactor);
        }

        public void Accumulate<T>(IMatrix<T> @base, IMatrix<T> target, double scaleFactor) {
            var operation = this.GetOperation<IMatrixAccumulateOperation<T>>(OperationName.MatrixAccumulate, (IOperable)@base, target: (IOperable)target);
            operation.Invoke(@base, target, scaleFactor);
        }

        public void Clear<T>(IMatrix<T> @base) {
            var operation = this.GetOperation<IMatrixClearOperation<T>>(OperationName.MatrixClear, (IOperable)@base);
            operation.Invoke(@base);
        }

        public void MultiplyFromLeft<T>(IMatrix<T> @base, IVector<T> operand, IVector<T> target) {
            var operation = this.GetOperation<IVectorMatrixMultiplyFromLeftOperation<T>>(OperationName.VectorMatrixMultiplyFromLeft, (IOperable)@base, (IOperable)operand, (IOperable)target);
            operation.Invoke(@base, operand, target);
        }

        public void AccumulateMultiplyFromLeft<T>(IMatrix<T> @base, IVector<T> operand, IVector<T> target, double scaleFactor) {
            var operation = this.GetOperation<IVectorMatrixAccumulateMultiplyFromLeftOperation<T>>(OperationName.VectorMatrixAccumulateMultiplyFromLeft, (IOperable)@base, (IOperable)operand, (IOperable)target);
            operation.Invoke(@base, operand, target, scaleFactor);
        }

        public void MultiplyFromRight<T>(IMatrix<T> @base, IVector<T> operand, IVector<T> target) {
            var operation = this.GetOperation<IVectorMatrixMultiplyFromRightOperation<T>>(OperationName.VectorMatrixMultiplyFromRight, (IOperable)@base, (IOperable)operand, (IOperable)target);
            operation.Invoke(@base, operand, target);
        }

        public void AccumulateMultiplyFromRight<T>(IMatrix<T> @base, IVector<T> operand, IVector<T> target, double scaleFactor) {
            var operation = this.GetOperation<IVectorMatrixAccumulateMultiplyFromRightOperation<T>>(OperationName.VectorMatrixAccumulateMultiplyFromRight, (IOperable)@base, (IOperable)operand, (IOperable)target);
            operation.Invoke(@base, operand, target, scaleFactor);
        }

        public T ScalarProduct<T>(IVector<T> @base, IVector<T> operand) {
            var operation = this.GetOperation<IVectorScalarProductOperation<T>>(OperationName.VectorScalarProduct, (IOperable)@base, (IOperable)operand);
            return operation.Invoke(@base, operand);
        }

        public T ScalarProductWithColumn<T>(IMatrix<T> @base, IVector<T> operand, long columnIndex) {
            // columnIndex is not part of the invocation, so the choice depends only on the name,
            // matrix and operand; Target stays null.
            var operation = this.GetOperation<IVectorMatrixScalarProductWithColumnOperation<T>>(OperationName.VectorMatrixScalarProductWithColumn, (IOperable)@base, (IOperable)operand);
            return operation.Invoke(@base, operand, columnIndex);
        }

        public T Sum<T>(IVector<T> @base) {
            var operation = this.GetOperation<IVectorSumElementsOperation<T>>(OperationName.VectorSumElements, (IOperable)@base);
            return operation.Invoke(@base);
        }

        public T L1Norm<T>(IVector<T> @base) {
            var operation = this.GetOperation<IVectorL1NormOperation<T>>(OperationName.VectorL1Norm, (IOperable)@base);
            return operation.Invoke(@base);
        }
    }
}
