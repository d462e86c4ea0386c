/*
 * Records one workflow run for later reporting. At start it captures machine facts: logical
 * processor count, physical memory and maximum clock speed. At finish it copies the process peak
 * working set and the workflow's completion time, success flag and error message. Algorithm start
 * and finish calls build a tree of AlgorithmEventData through a stack: each start is attached
 * under the innermost open start, or to the top-level list, and is then pushed. Each finish pops
 * that start and links the two records through EventPair. Points of interest form a list in which
 * each new point closes the previous one's end time and stores the managed-heap change since it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;

namespace WELSATRO.Analysis.SimpleWorkflowRunner.Observer {
    using Common.Math.Matrix;

    using Markovian;

    using Microsoft.VisualBasic.Devices;

    /// <summary>
    /// One start or finish record; only start records are placed in the tree, and finish records
    /// are reached through their start's EventPair.
    /// </summary>
    public sealed class AlgorithmEventData {
        /// <summary>
        /// Children are added by the observer while this start is the innermost open one, so only
        /// start records ever get entries.
        /// </summary>
        internal List<AlgorithmEventData> InternalSubevents { get; }

        public AlgorithmEventData(String name, AlgorithmEvent algorithmEvent, Int64 timeOfEventInMilliseconds) {
            Name = name;
            AlgorithmEvent = algorithmEvent;
            TimeOfEventInMilliseconds = timeOfEventInMilliseconds;
            InternalSubevents = new List<AlgorithmEventData>();
        }

        public String Name { get; }

        public AlgorithmEvent AlgorithmEvent { get; }
        public AlgorithmResult AlgorithmResult { get; internal set; }

        public Int64 TimeOfEventInMilliseconds { get; }

        /// <summary>
        /// Links a start to its finish and back; stays null on a start whose matching finish has
        /// not arrived yet.
        /// </summary>
        public AlgorithmEventData EventPair { get; internal set; }

        public IReadOnlyList<AlgorithmEventData> Subevents => InternalSubevents;
    }

    public sealed class DetailedWorkflowObserver : IWorkflowObserver {
        
        private readonly List<AlgorithmEventData> topLevelAlgorithmEvents = new List<AlgorithmEventData>();
        private readonly List<PointOfInterestData> pointOfInterests = new List<PointOfInterestData>();
        /// <summary>
        /// Starts that have no finish yet; the top is the innermost one and becomes the parent of
        /// the next start. The capacity of 20 is only initial, and the stack grows past it.
        /// </summary>
        private readonly Stack<AlgorithmEventData> algorithmStack = new Stack<AlgorithmEventData>(20);

        /// <summary>
        /// Stays null unless GeneratorMatrixAssembled finds a block matrix, so
        /// GeneratorMatrixBlockSizes can return null.
        /// </summary>
        private List<Int64> generatorBlockSizes;
        private ReadOnlyStopWatch sw;
        private IWorkflow wf;

        public Int64 MemoryPeak { get; private set; }

        public Int32 NumberOfLogicalProcessors { get; private set; }
        public Int64 MaximumClockSpeedInMegahertz { get; private set; }
        public Int64 TotalMemoryInBytes { get; private set; }
        public Int64 StateSpaceSize { get; private set; }
        public Int64 ExecutionTimeInMilliseconds { get; private set; }
        public Boolean IsSuccessful { get; private set; }
        public String ErrorMessage { get; private set; }

        public IReadOnlyList<Int64> GeneratorMatrixBlockSizes => generatorBlockSizes;

        public IReadOnlyList<AlgorithmEventData> TopLevelAlgorithmEvents => topLevelAlgorithmEvents;
        public IReadOnlyList<PointOfInterestData> PointOfInterests => pointOfInterests;

        /// <summary>
        /// The stopwatch stored here supplies every timestamp in PointOfInterestReached,
        /// AlgorithmStarted and AlgorithmFinished, so this must run before them.
        /// </summary>
        public void WorkflowStarted(IWorkflow workflow, ReadOnlyStopWatch stopWatch) {

            wf = workflow;
            this.sw = stopWatch;
                        
            NumberOfLogicalProcessors = Environment.ProcessorCount;

            // If the physical memory query throws, the empty catch leaves TotalMemoryInBytes at 0
            // and the run continues.
            try {
                ComputerInfo memoryInformation = new ComputerInfo();
                TotalMemoryInBytes = (Int64)memoryInformation.TotalPhysicalMemory;
            } catch { }

            // Only the first Win32_Processor result is read, because of the break; with no result,
            // MaximumClockSpeedInMegahertz stays 0. The cast unboxes the property value, so it
            // needs a boxed UInt32.
            using (var query = new ManagementObjectSearcher("select MaxClockSpeed from Win32_Processor"))
            using (var speeds = query.Get()) {
                foreach (ManagementBaseObject speed in speeds) {
                    MaximumClockSpeedInMegahertz = (UInt32)speed["MaxClockSpeed"];
                    break;
                }
            }
        }

        public void WorkflowFinished() {
            // This is the peak of the whole process, so it also counts memory used before this
            // workflow started in the same process.
            MemoryPeak = Process.GetCurrentProcess().PeakWorkingSet64;
            ExecutionTimeInMilliseconds = wf.CompletionTimeInMilliseconds;
            IsSuccessful = wf.IsSuccessful;
            ErrorMessage = wf.ErrorMessage;
        }
        
        public void PointOfInterestReached(String poiLabel) {
            // The memory change is measured against the previous point; the first point uses a
            // baseline of 0, so its change equals its total. With a previous 100 MB and a current
            // 130 MB, the change is 30 MB.
            Int64 prevTotalMemory = pointOfInterests.Count == 0 ? 0 : pointOfInterests[pointOfInterests.Count - 1].TotalMemoryInBytes;
            Int64 time = this.sw.ElapsedMilliseconds;

            // Ending the previous point here gives it its ElapsedTimeUntilNextPoi; the newest
            // point keeps EndingTimeInMilliseconds at 0 until a later point closes it.
            if (pointOfInterests.Count > 0) {
                pointOfInterests[pointOfInterests.Count - 1].EndingTimeInMilliseconds = time;
            }

            // GC.GetTotalMemory(false) does not force a collection, so the figure includes garbage
            // that has not been collected yet.
            PointOfInterestData newPoi = new PointOfInterestData(poiLabel, time, GC.GetTotalMemory(false), prevTotalMemory);

            pointOfInterests.Add(newPoi);
        }

        public void AlgorithmStarted(String algorithmName) {
            var parentAlgorithm = algorithmStack.Count == 0 ? null : algorithmStack.Peek();

            var currentAlgorithm = new AlgorithmEventData(algorithmName, AlgorithmEvent.Started, this.sw.ElapsedMilliseconds);

            if (parentAlgorithm == null) {
                topLevelAlgorithmEvents.Add(currentAlgorithm);
            } else {
                parentAlgorithm.InternalSubevents.Add(currentAlgorithm);
            }

            algorithmStack.Push(currentAlgorithm);
        }

        public void AlgorithmFinished(String algorithmName, AlgorithmResult result = AlgorithmResult.Done) {
            // The finish name is not compared with the popped start, so pairing follows nesting
            // order alone.
            var algorithmEnd = new AlgorithmEventData(algorithmName, AlgorithmEvent.Finished, this.sw.ElapsedMilliseconds) {AlgorithmResult = result};
            // Stack.Pop throws InvalidOperationException if a finish arrives with no open start.
            var parentAlgorithm = algorithmStack.Pop();

            parentAlgorithm.EventPair = algorithmEnd;
            algorithmEnd.EventPair = parentAlgorithm;
        }

        public void ModelStateSpaceExplored(Int64 stateSpaceSize) {
            StateSpaceSize = stateSpaceSize;
        }

        public void GeneratorMatrixAssembled<T>(IMatrix<T> generatorMatrix) {
            // Only the first term of a linear-combination matrix is inspected, and only when that
            // term is an IBlockMatrix<Double>; any other shape leaves the block sizes unchanged.
            IBlockMatrix<Double> generatorBlockMatrix = (generatorMatrix as ILinearCombinationMatrix<T>)?.Terms[0].Matrix as IBlockMatrix<Double>;

            if (generatorBlockMatrix == null) {
                return;
            }

            this.generatorBlockSizes = new List<Int64>(generatorBlockMatrix.RowBlockLengths);
        }

    }

    /// <summary>
    /// Equality and hashing use Label alone, so two points with the same label compare equal
    /// whatever their times or memory figures.
    /// </summary>
    public sealed class PointOfInterestData {
        public PointOfInterestData(String label, Int64 startTimeInMilliseconds, Int64 totalMemoryInBytes, Int64 previousTotalMemoryInBytes) {
            Label = label;
            StartTimeInMilliseconds = startTimeInMilliseconds;
            TotalMemoryInBytes = totalMemoryInBytes;
            TotalMemoryChangeInBytes = totalMemoryInBytes - previousTotalMemoryInBytes;
        }
        
        public String Label { get; }
        public Int64 StartTimeInMilliseconds { get; }
        public Int64 EndingTimeInMilliseconds { get; set; }
        /// <summary>
        /// Meaningful only once a later point has set EndingTimeInMilliseconds.
        /// </summary>
        public Int64 ElapsedTimeUntilNextPoi => EndingTimeInMilliseconds - StartTimeInMilliseconds;
        
        public Int64 TotalMemoryInBytes { get; }
        public Int64 TotalMemoryChangeInBytes { get; }

        private Boolean Equals(PointOfInterestData other) {
            return String.Equals(Label, other.Label);
        }

        public override Boolean Equals(Object obj) {
            if (ReferenceEquals(null, obj)) {
                return false;
            }

            if (ReferenceEquals(this, obj)) {
                return true;
            }

            return obj is PointOfInterestData && Equals((PointOfInterestData) obj);
        }

        public override Int32 GetHashCode() {
            return Label.GetHashCode();
        }
    }

    public static class StopWatchExtensions {
        public static ReadOnlyStopWatch ToReadOnly(this Stopwatch sw) {
            return new ReadOnlyStopWatch(sw);
        }
    }

    /// <summary>
    /// Exposes only the reading members of a Stopwatch, so holders cannot start, stop or reset it.
    /// Each read passes straight through to the wrapped watch, so the values stay live.
    /// </summary>
    public class ReadOnlyStopWatch {
        public ReadOnlyStopWatch(Stopwatch stopwatch) {
            this.stopwatch = stopwatch;
        }

        private readonly Stopwatch stopwatch;

        public TimeSpan Elapsed => stopwatch.Elapsed;
        public Int64 ElapsedMilliseconds => stopwatch.ElapsedMilliseconds;
        public Int64 ElapsedTicks => stopwatch.ElapsedTicks;
        public Boolean IsRunning => stopwatch.IsRunning;
    }
 }
