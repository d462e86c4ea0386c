// Stand-in for ZetaModelChecker (not available): keeps the recursive walks over expression trees
// from overflowing the stack. Written from the analysis library's callers.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace ZetaModelChecker.TemporalLogics.Common.ExpressionTree
{
    /// <summary>
    /// Runs a step of a recursive walk on the current thread while its stack has room, else on a
    /// new thread with a 64 MB stack, so trees thousands of levels deep can be visited and printed.
    /// </summary>
    internal static class StackGuard
    {
        public static T Accept<T>(Expression expression, IExpressionVisitor<T> visitor) => Run(e => e.Accept(visitor), expression);

        public static TResult Run<TArgument, TResult>(Func<TArgument, TResult> step, TArgument argument)
        {
            return RuntimeHelpers.TryEnsureSufficientExecutionStack() ? step(argument) : OnNewThread(step, argument);
        }

        private static TResult OnNewThread<TArgument, TResult>(Func<TArgument, TResult> step, TArgument argument)
        {
            TResult result = default;
            ExceptionDispatchInfo error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    result = step(argument);
                }
                catch (Exception e)
                {
                    error = ExceptionDispatchInfo.Capture(e);
                }
            }, 64 * 1024 * 1024);
            thread.Start();
            thread.Join();
            error?.Throw();
            return result;
        }
    }
}
