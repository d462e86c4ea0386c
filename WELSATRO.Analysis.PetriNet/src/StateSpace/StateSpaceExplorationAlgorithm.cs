/*
 * Explores the reachable markings of a Petri net breadth-first from its initial marking, using an
 * incidence matrix to test enabling and to compute successors. Markings are stored by a 64-bit
 * hash of their token vector, and a hash hit with different tokens aborts with an exception.
 * Because each new marking's Index is the state count before insertion, indices run 0..N-1 in
 * discovery order. When place partitions are given, every fired transition is also projected onto
 * each partition, which builds one component state space per partition.
 */
namespace WELSATRO.Analysis.PetriNet.StateSpace
{
    using Exceptions;
    using WELSATRO.Analysis.Common.Algorithm;
    using WELSATRO.Analysis.Common.Algorithm.Metadata;
    using WELSATRO.Analysis.Common.PetriNet;
    using System;
    using System.Diagnostics;
    using System.Linq;

    /// <summary>
    ///     An algorithm exploring the state space of a Petri net. 
    /// </summary>
    public class StateSpaceExplorationAlgorithm : AbstractAlgorithm
    {
        /// <summary>
        /// Gets or sets the model to explore the state space of.
        /// </summary>
        [Input]
        public IPetriNet PetriNet { get; set; }

        /// <summary>
        /// Gets or sets an optional partition of the places of the net.
        /// </summary>
        [Input, Optional]
        public Partitions<IPlace> PlacePartitions { get; set; }

        /// <summary>
        /// Gets the graph that represent the explored model state space.
        /// </summary>
        [Output]
        public StateSpaceGraph ModelStateSpace { get; set; }

        /// <summary>
        /// Gets the graphs that represent the component state-spaces explored if 
        /// <see cref="PlacePartitions"/> is specified and has more than one partition in it. 
        /// </summary>
        [Output]
        public StateSpaceGraph[] ComponentStateSpaces { get; set; }

        /// <summary>
        /// Gets the incidence matrix of the model used for calculations.
        /// </summary>
        [Output]
        public IncidenceMatrix IncidenceMatrix { get; private set; }

        /// <summary>
        /// Maps each partition's places to their positions in PetriNet.Places, keeping the
        /// partition's own order. For example, Places [p1,p2,p3] and partition {p3,p1} give [2,0].
        /// </summary>
        private int[][] CreatePartitionOriginalIndices()
        {
            var partitionIndices = new int[this.PlacePartitions.NumberOfPartitions][];
            var placeList = this.PetriNet.Places.ToList();
            for (int partition = 0; partition < partitionIndices.GetLength(0); partition++)
            {
                partitionIndices[partition] = this.PlacePartitions[partition].Select(
                    p => placeList.IndexOf(p)).ToArray();
            }

            return partitionIndices;
        }

        /// <summary>
        /// Records the component-level effect of one model transition. Source and target are cut
        /// down to the component's places, and an edge is added only when that sub-marking actually
        /// changes.
        /// </summary>
        private unsafe void ProjectTransition(
            Marking source, 
            Marking target, 
            int transitionId, 
            int[] partitionIndices, 
            StateSpaceGraph stateSpace)
        {
            int size = partitionIndices.GetLength(0);

            // The stack buffers are sized by the partition and exist only for this call, so no
            // heap allocation happens per projected transition.
            int* componentSourceMarking = stackalloc int[size];
            ArrayUtils.ProjectElements(source.State, partitionIndices, componentSourceMarking);
            int* componentTargetMarking = stackalloc int[size];
            ArrayUtils.ProjectElements(target.State, partitionIndices, componentTargetMarking);
            // If the transition leaves every place of this component unchanged, no self-loop is
            // recorded.
            if (ArrayUtils.ArrayEqual(componentSourceMarking, componentTargetMarking, size))
            {
                return;
            }

            long sourceHash = ArrayUtils.CreateHash(componentSourceMarking, size);
            long targetHash = ArrayUtils.CreateHash(componentTargetMarking, size);

            // The indexer requires the projected source to exist already. This holds because the
            // initial projection is seeded, and each model successor's projection is either added
            // here or equals its predecessor's projection.
            Marking hashedComponentSource = stateSpace.StatesByHash[sourceHash];

            Marking hashedComponentTarget;
            if (!stateSpace.StatesByHash.TryGetValue(targetHash, out hashedComponentTarget))
            {
                // The index equals the current count, so component indices are also consecutive in
                // discovery order; the tokens are copied out of the stack buffer.
                hashedComponentTarget = new Marking(size) { Index = stateSpace.NumberOfStates };
                int[] state = hashedComponentTarget.State;
                for (int index = 0; index < size; index++)
                {
                    state[index] = componentTargetMarking[index];
                }

                stateSpace.StatesByHash.Add(targetHash, hashedComponentTarget);
            }
            else if (!ArrayUtils.ArrayEqual(hashedComponentTarget.State, componentTargetMarking))
            {
                throw new StateSpaceExplorationException("Projected hash collision " + targetHash);
            }

            // Different model markings can share a component projection and fire the same
            // transition id. Only the first target is kept, so NumberOfTransitions counts distinct
            // (component source, transition) pairs.
            if (hashedComponentSource.ReachableMarkings.ContainsKey(transitionId))
            {
                return;
            }

            hashedComponentSource.ReachableMarkings.Add(transitionId, hashedComponentTarget);
            stateSpace.NumberOfTransitions++;
        }

        /// <summary>
        /// Performs the execution of the algorithm.
        /// </summary>
        protected override void DoExecute()
        {
            this.ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Initializing model state space...");
            // The matrix is built once and also published as an output; its rows are transitions
            // and its columns are places in PetriNet.Places order.
            var incidence = new IncidenceMatrix(this.PetriNet);
            this.IncidenceMatrix = incidence;

            // Initial tokens are taken from each place's InitialMarking in Places order, which
            // fixes the column order of every State vector.
            var initialState = new Marking(this.PetriNet.Places.Select(p => p.InitialMarking).ToArray())
            {
                Index = 0
            };

            // PlaceIds is the identity 0..n-1 here, while component graphs hold their original
            // place positions.
            this.ModelStateSpace = new StateSpaceGraph()
            {
                PlaceIds = Enumerable.Range(0, this.PetriNet.Places.Count).ToArray(),
                InitialState = initialState
            };
            this.ModelStateSpace.StatesByHash.Add(initialState.GetLongHashCode(), initialState);

            // A FIFO queue makes the exploration breadth-first, so lower indices are nearer the
            // initial marking.
            var newStateQueue = new System.Collections.Generic.Queue<Marking>(100);
            newStateQueue.Enqueue(initialState);

            if (this.PlacePartitions != null)
            {
                this.ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Initializing component state spaces...");

                int[][] originalComponentIndices = this.CreatePartitionOriginalIndices();
                this.ComponentStateSpaces = new StateSpaceGraph[this.PlacePartitions.NumberOfPartitions];
                for (int comp = 0; comp < this.PlacePartitions.NumberOfPartitions; comp++)
                {
                    // Each component starts from the projection of the model's initial marking,
                    // for example (3,0,1) projected by [2,0] gives (1,3).
                    var initialComponentState = new Marking(
                        ArrayUtils.ProjectElements(
                             initialState.State,
                             originalComponentIndices[comp],
                             new int[originalComponentIndices[comp].GetLength(0)]))
                    {
                        Index = 0
                    };

                    this.ComponentStateSpaces[comp] = new StateSpaceGraph(10)
                    {
                        PlaceIds = originalComponentIndices[comp],
                        InitialState = initialComponentState
                    };

                    this.ComponentStateSpaces[comp].StatesByHash.Add(
                        initialComponentState.GetLongHashCode(), initialComponentState);
                }
            }

            // The stopwatch only throttles progress messages.
            var stopwatch = Stopwatch.StartNew();
            this.ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Exploring model state space...");
            var numberOfTransitions = this.PetriNet.Transitions.Count;

            // sum is reused as the output buffer for every successor. This works because the
            // Marking constructor clones the array it is given.
            var sum = new int[initialState.State.Length];
            while (newStateQueue.Count > 0)
            {
                this.CancellationToken.ThrowIfCancellationRequested();
                var state = newStateQueue.Dequeue();

                // A transition is enabled when every place holds at least its input weight and the
                // marking passes the inhibitor test against InhibitorWeights.
                for (int transition = 0; transition < numberOfTransitions; transition++)
                {
                    // Check if the transition is enabled
                    if (!ArrayUtils.GreaterThanOrEqualTo(state.State, incidence.InputWeights[transition])
                        || !ArrayUtils.LessThanExceptForZero(state.State, incidence.InhibitorWeights[transition]))
                    {
                        continue;
                    }

                    // Successor = tokens + output − input, written into sum. For example, tokens
                    // (2,0) with input (1,0) and output (0,1) give (1,1).
                    sum = ArrayUtils.Subtract(
                        ArrayUtils.Add(state.State, incidence.OutputWeights[transition], sum), 
                        incidence.InputWeights[transition],
                        sum);

                    long hash = ArrayUtils.CreateHash(sum);

                    Marking newState;
                    // Only unseen markings are enqueued, so each marking is expanded exactly once
                    // and exploration ends when no new markings appear.
                    if (!this.ModelStateSpace.StatesByHash.TryGetValue(hash, out newState))
                    {
                        newState = new Marking(sum)
                        {
                            Index = this.ModelStateSpace.NumberOfStates
                        };
                        this.ModelStateSpace.StatesByHash.Add(hash, newState);
                        newStateQueue.Enqueue(newState);
                    }
                    else if (!ArrayUtils.ArrayEqual(newState.State, sum))
                    {
                        throw new StateSpaceExplorationException("Hash collision " + hash);
                    }

                    // Each transition index is tested once per dequeued state, so this Add never
                    // meets an existing key.
                    state.ReachableMarkings.Add(transition, newState);
                    this.ModelStateSpace.NumberOfTransitions++;
                    // At most one progress message is sent per two seconds of exploration.
                    if (stopwatch.ElapsedMilliseconds > 2000)
                    {
                        this.ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Found {0:N0} states so far...", this.ModelStateSpace.NumberOfStates);
                        stopwatch.Restart();
                    }

                    // See if we also move the partitioned state spaces forward
                    if (this.PlacePartitions != null)
                    {
                        // Projection runs for every fired transition, including those leading to
                        // already-known model states, so component edges are not lost.
                        for (int comp = 0; comp < this.PlacePartitions.NumberOfPartitions; comp++)
                        {
                            this.ProjectTransition(state, newState, transition, this.ComponentStateSpaces[comp].PlaceIds, this.ComponentStateSpaces[comp]);
                        }
                    }
                }

                // No further successors are added to this state after its transitions are tested,
                // so its sorted list can be shrunk.
                state.TrimExcess();

                this.CancellationToken.ThrowIfCancellationRequested();
            }

            this.ProgressReporter.ReportMessage(ReportMessageLevel.Info, "");
            this.ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Found {0:N0} states in model with {1:N0} transitions.", this.ModelStateSpace.NumberOfStates, this.ModelStateSpace.NumberOfTransitions);

            if (this.PlacePartitions != null)
            {
                for (int comp = 0; comp < this.PlacePartitions.NumberOfPartitions; comp++)
                {
                    // Components are reported numbered from 1, although they are stored from index
                    // 0.
                    this.ProgressReporter.ReportMessage(
                        ReportMessageLevel.Info,
                        "Found {0:N0} states in component {1} with {2:N0} transitions.",
                        this.ComponentStateSpaces[comp].NumberOfStates,
                        comp + 1,
                        this.ComponentStateSpaces[comp].NumberOfTransitions);
                }
            }
        }
    }
}
