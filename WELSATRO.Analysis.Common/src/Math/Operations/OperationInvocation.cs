/*
 * Carries an operation name and up to three IOperable arguments that the decision tree inspects to
 * choose an implementation. It is passed by reference into the tree, and its readonly fields
 * cannot be reassigned during the lookup.
 */
using System;
using System.Diagnostics.Contracts;
using System.Linq.Expressions;
using WELSATRO.Analysis.Common.Math.Exceptions;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Operations.Marker;
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Common.Math.Operations {
    public struct OperationInvocation {
        public readonly OperationName Name;
        public readonly IOperable Base;
        public readonly IOperable Operand;
        public readonly IOperable Target;

        internal OperationInvocation(OperationName name, IOperable @base, IOperable operand, IOperable target) {
            Name = name;
            Base = @base;
            Operand = operand;
            Target = target;
        }

        /// <summary>
        /// Each getter is a plain cast. Asking for an incompatible type throws
        /// InvalidCastException, and a null argument comes back as null for reference types.
        /// </summary>
        [Pure]
        public T GetBase<T>() => (T)Base;
        [Pure]
        public T GetOperand<T>() => (T)Operand;
        [Pure]
        public T GetTarget<T>() => (T)Target;
    }
}
