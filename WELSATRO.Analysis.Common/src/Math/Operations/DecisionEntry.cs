/*
 * Pairs a condition on an OperationInvocation, kept as an expression tree rather than a delegate,
 * with the decision source whose result applies when that condition holds.
 */
using System;
using System.Diagnostics.Contracts;
using System.Linq.Expressions;
using WELSATRO.Analysis.Common.Math.Exceptions;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Operations.Marker;
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Common.Math.Operations {
    struct DecisionEntry {
        public Expression<Func<OperationInvocation, bool>> Condition { get; set; }
        public IDecisionExpressionSource Result { get; set; }
    }
}
