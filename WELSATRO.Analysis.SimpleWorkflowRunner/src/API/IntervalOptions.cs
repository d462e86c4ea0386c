/*
 * Holds an Interval together with the set of variable names it is paired with.
 */
using System.Collections.Generic;
using WELSATRO.Analysis.SimpleWorkflowRunner.VariableIntervals;

namespace WELSATRO.Analysis.SimpleWorkflowRunner.API
{
    public class IntervalOptions
    {
        public Interval Interval { get; set; }
        public HashSet<string> Variables { get; set; }
    }
}
