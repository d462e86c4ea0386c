using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.PetriNet;
using WELSATRO.Analysis.PetriNet.StateSpace;
using PetriNetBase;

namespace WELSATRO.Analysis.PetriNet.DecisionDiagram
{
    public class WelsatroNetConverterAlgorithm : AbstractAlgorithm
    {
        [SuppressMessage("JetBrains.ReSharper.Analysis.NotResolved", "ResolvedAttribute",
            Justification = "JetBrains.Annotations is not referenced, so ReSharper does not recognize special treatment.")]
        [Input]
        public IPetriNet InputNet { get; set; }

        [SuppressMessage("JetBrains.ReSharper.Analysis.NotResolved", "ResolvedAttribute",
            Justification = "JetBrains.Annotations is not referenced, so ReSharper does not recognize special treatment.")]
        [Input]
        public Partitions<IPlace> InputPartitions { get; set; }

        [SuppressMessage("JetBrains.ReSharper.Analysis.NotResolved", "ResolvedAttribute",
            Justification = "JetBrains.Annotations is not referenced, so ReSharper does not recognize special treatment.")]
        [Output]
        public PetriNetBase.PetriNet OutputNet { get; private set; }

        [SuppressMessage("JetBrains.ReSharper.Analysis.NotResolved", "ResolvedAttribute",
            Justification = "JetBrains.Annotations is not referenced, so ReSharper does not recognize special treatment.")]
        [Output]
        public string[][] OutputPartitions { get; private set; }

        /// <summary>
        /// Places and transitions must be added before arcs, because arcs look up their endpoints
        /// by id among the output elements.
        /// </summary>
        protected override void DoExecute()
        {
            OutputNet = new PetriNetBase.PetriNet();

            CancellationToken.ThrowIfCancellationRequested();
            ProgressReporter.ReportMessage(ReportMessageLevel.Status, "Mapping places...");

            foreach (IPlace place in InputNet.Places)
            {
                PetriNetBase.Place welsatroPlace = new PetriNetBase.Place(OutputNet)
                {
                    InitialTokenCount = place.InitialMarking,
                    Id = place.Id,
                    Name = place.Name
                };
                OutputNet.AddPlace(welsatroPlace);
            }

            CancellationToken.ThrowIfCancellationRequested();
            ProgressReporter.ReportMessage(ReportMessageLevel.Status, "Mapping transitions...");

            foreach (ITransition transition in InputNet.Transitions)
            {
                PetriNetBase.Transition welsatroTransition = new PetriNetBase.Transition(OutputNet)
                {
                    Distrib = new Distribution(Distribution.DistributionType.Deterministic, transition.RateOrWeight),
                    Id = transition.Id,
                    Name = transition.Name
                };
                OutputNet.AddTransition(welsatroTransition);
            }

            CancellationToken.ThrowIfCancellationRequested();
            ProgressReporter.ReportMessage(ReportMessageLevel.Status, "Mapping arcs...");

            var welsatroPlaces = OutputNet.GetPlaces();
            var welsatroTransitions = OutputNet.GetTransitions();

            foreach (IArc arc in InputNet.Arcs)
            {
                // An arc that is not place-to-transition is cast to ITpArc; any other arc type
                // makes the cast throw.
                IPtArc ptArc = arc as IPtArc;
                if (ptArc != null)
                {
                    // Single throws if no element, or more than one, has the id, so ids must be
                    // unique and every arc endpoint must exist.
                    var source = welsatroPlaces.Single(p => p.Id == ptArc.Source.Id);
                    var target = welsatroTransitions.Single(t => t.Id == ptArc.Target.Id);
                    var edge = OutputNet.AddEdge(source, target, new List<Point>());
                    edge.Id = arc.Id;
                    edge.Weight = arc.Weight;
                    edge.Inhibitor = ptArc.IsInhibitor;
                }
                else
                {
                    var tpArc = (ITpArc) arc;
                    var source = welsatroTransitions.Single(t => t.Id == tpArc.Source.Id);
                    var target = welsatroPlaces.Single(p => p.Id == tpArc.Target.Id);
                    var edge = OutputNet.AddEdge(source, target, new List<Point>());
                    edge.Id = arc.Id;
                    edge.Weight = arc.Weight;
                }
            }

            CancellationToken.ThrowIfCancellationRequested();
            ProgressReporter.ReportMessage(ReportMessageLevel.Status, "Mapping partitions...");

            // Partitions are passed on as arrays of place ids, one inner array per partition, in
            // input order.
            OutputPartitions = InputPartitions.Select(part => part.Select(place => place.Id).ToArray()).ToArray();

            ProgressReporter.ReportPercentage(1);
        }
    }
}
