/*
 * Delegate taking an operation invocation by reference and returning an object.
 */
namespace WELSATRO.Analysis.Common.Math.Operations {
    internal delegate object DecisionTree(ref OperationInvocation operationInvocation);
}
