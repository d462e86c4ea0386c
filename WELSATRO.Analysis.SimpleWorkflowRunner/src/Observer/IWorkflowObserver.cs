using WELSATRO.Analysis.Common.Math.Matrix;
using System;

namespace WELSATRO.Analysis.SimpleWorkflowRunner.Observer
{
    /// <summary>
    /// Workflows, especially analysis workflows, can have a long atomic running time, e.g. until
    /// some result gets published an algorithm can run for minutes. Such workflows can and should
    /// then be implemented as observable. To do this, one or more observers can be registered at the
    /// workflow and be notified about certain events during the runtime of the workflow. Neither the
    /// workflow nor the observer are in need of any knowledge about their opponent except the common
    /// interfaces it specifies the behavior of.
    /// </summary>
    public interface IWorkflowObserver
    {
        /// <summary>
        /// Informs this observer that a specific workflow, passed as first argument, has been started.
        /// The <see cref="ReadOnlyStopWatch"/> passed as second parameter can be used by observers to
        /// access performance information about the read phase of the workflow and other things.
        /// </summary>
        /// <param name="workflow">A reference to the workflow that started.</param>
        /// <param name="stopWatch">A stopwatch storing performance information about the workflow.</param>
        void WorkflowStarted(IWorkflow workflow, ReadOnlyStopWatch stopWatch);

        /// <summary>
        /// Informs this observer that the workflow finished.
        /// </summary>
        void WorkflowFinished();
        
        /// <summary>
        /// Informs this observer that the workflow reached a specific point in time, labeled by the
        /// label passed as first parameter to this function.
        /// </summary>
        /// <param name="poiLabel">The label of the point of interest.</param>
        void PointOfInterestReached(String poiLabel);

        /// <summary>
        /// Informs this observer that a certain algorithm, passed as only parameter, has been started.
        /// Furthermore, this function is responsible for accounting a profiling entry at the
        /// Observers performance profiler to compile performance statistics about the algorithm.
        /// </summary>
        /// <param name="algorithmName">The name of the started algorithm.</param>
        void AlgorithmStarted(String algorithmName);

        /// <summary>
        /// Informs this observer that the algorithm that has been started with a call to
        /// <see cref="AlgorithmStarted"/> has finished.
        /// </summary>
        /// <param name="algorithmName">The name of the finished algorithm.</param>
        /// <param name="result">The result of the algorithm, default is Done.</param>
        void AlgorithmFinished(String algorithmName, AlgorithmResult result = AlgorithmResult.Done);

        /// <summary>
        /// Informs this observer about the number of reachable states detected during state space exploration
        /// (symbolic or explicit).
        /// </summary>
        /// <param name="stateSpaceSize">The number of states in the state space.</param>
        void ModelStateSpaceExplored(long stateSpaceSize);

        /// <summary>
        /// Stores the generator matrix, in internal representation, this observer observes.
        /// </summary>
        /// <param name="generatorMatrix">The generator matrix that is to be stored in this observers
        /// internal data structure.</param>
        void GeneratorMatrixAssembled<T>(IMatrix<T> generatorMatrix);
    }
}
