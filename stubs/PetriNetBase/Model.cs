// Stand-in for the host program's net model (the net editor): the elements of a net.
// Written from the analysis library's callers.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Xml;

namespace PetriNetBase
{
    public enum Directions
    {
        Top,
        Right,
        Bottom,
        Left,
    }

    public abstract class Element
    {
        protected Element(PetriNet net) => ContainingNet = net;

        public string Id { get; set; }

        public string Name { get; set; }

        public PetriNet ContainingNet { get; internal set; }

        /// <summary>Gives the element an id not used anywhere in the net hierarchy.</summary>
        public void GetNewID() => Id = ContainingNet.GetRootNet().NextFreeId();

        /// <summary>Writes the element as PNML; elements rebuilt on loading write nothing.</summary>
        public virtual void WritePNML(XmlWriter writer)
        {
        }
    }

    public abstract class Node : Element
    {
        protected Node(PetriNet net) : base(net) => NameVisible = true;

        /// <summary>Name, prefixed by the names of the enclosing subnets and '_'.</summary>
        public string HierarchicalName => ContainingNet == null ? Name : ContainingNet.NamePrefix + Name;

        public Point Coordinate { get; set; }

        public bool NameVisible { get; set; }

        public Directions TextAlign { get; set; }
    }

    public class Place : Node
    {
        public Place(PetriNet net) : base(net)
        {
        }

        /// <summary>Reads id, name/text and initialMarking/text (default 0).</summary>
        public Place(PetriNet net, XmlNode node) : base(net)
        {
            Id = XmlHelper.GetId(node);
            Name = XmlHelper.GetChildText(node, "name") ?? Id;
            string marking = XmlHelper.GetChildText(node, "initialMarking");
            InitialTokenCount = string.IsNullOrEmpty(marking) ? 0 : int.Parse(marking, CultureInfo.InvariantCulture);
        }

        public int InitialTokenCount { get; set; }

        public override void WritePNML(XmlWriter writer)
        {
            writer.WriteStartElement("place");
            writer.WriteAttributeString("id", Id);
            XmlHelper.WriteText(writer, "name", Name);
            XmlHelper.WriteText(writer, "initialMarking", InitialTokenCount.ToString(CultureInfo.InvariantCulture));
            writer.WriteEndElement();
        }
    }

    /// <summary>A copy of a place shown inside a subnet; not a place of its own.</summary>
    public class ReferencePlace : Place
    {
        internal ReferencePlace(PetriNet net, Place referenced) : base(net)
        {
            Referenced = referenced;
            Name = referenced.Name;
            InitialTokenCount = referenced.InitialTokenCount;
        }

        public Place Referenced { get; }

        public void LoadPropertiesFromPNML(XmlNode node) => Name = XmlHelper.GetChildText(node, "name") ?? Name;

        public override void WritePNML(XmlWriter writer)
        {
            writer.WriteStartElement("referencePlace");
            writer.WriteAttributeString("id", Id);
            writer.WriteAttributeString("refid", Referenced.Id);
            XmlHelper.WriteText(writer, "name", Name);
            writer.WriteEndElement();
        }
    }

    public class Transition : Node
    {
        public Transition(PetriNet net) : base(net) => Distrib = new Distribution(Distribution.DistributionType.Exponential, "1");

        /// <summary>
        /// Reads id, name/text and toolspecific/distribution (@type, @rate); without a distribution
        /// the transition is exponential with rate 1.
        /// </summary>
        public Transition(PetriNet net, XmlNode node) : this(net)
        {
            Id = XmlHelper.GetId(node);
            Name = XmlHelper.GetChildText(node, "name") ?? Id;
            XmlNode distribution = XmlHelper.GetToolspecificNode(node.ChildNodes)?["distribution"];
            if (distribution != null)
            {
                string type = distribution.Attributes["type"]?.Value ?? "Exponential";
                string rate = distribution.Attributes["rate"]?.Value ?? "1";
                Distrib = new Distribution(Enum.Parse<Distribution.DistributionType>(type, true), rate);
            }
        }

        public Distribution Distrib { get; set; }

        public override void WritePNML(XmlWriter writer)
        {
            writer.WriteStartElement("transition");
            writer.WriteAttributeString("id", Id);
            XmlHelper.WriteText(writer, "name", Name);
            if (Distrib != null)
            {
                XmlHelper.WriteToolspecificStart(writer);
                writer.WriteStartElement("distribution");
                writer.WriteAttributeString("type", Distrib.Type == Distribution.DistributionType.Deterministic ? "Deterministic" : "Exponential");
                writer.WriteAttributeString("rate", Distrib.RateLinearCombination);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }
    }

    /// <summary>Stands for a subnet in its parent net; not a transition that fires.</summary>
    public class CoarseTransition : Node
    {
        internal CoarseTransition(PetriNet net, PetriNet subnet) : base(net) => Subnet = subnet;

        public PetriNet Subnet { get; }

        public Color FillColor { get; set; }

        public Color BorderColor { get; set; }
    }

    public class Edge : Element
    {
        internal Edge(PetriNet net) : base(net) => Weight = 1;

        /// <summary>
        /// Reads id, @source, @target (looked up in nodes, then in net, which holds the reference
        /// places of a page; null if unknown), inscription/text
        /// (default 1) and toolspecific/arctype ("inhibitor").
        /// </summary>
        public Edge(PetriNet net, XmlNode node, Dictionary<string, Node> nodes) : this(net)
        {
            Id = node.Attributes["id"]?.Value;
            if (string.IsNullOrEmpty(Id))
            {
                GetNewID();
            }

            Source = Lookup(net, nodes, node.Attributes["source"]?.Value);
            Target = Lookup(net, nodes, node.Attributes["target"]?.Value);
            string weight = XmlHelper.GetChildText(node, "inscription");
            Weight = string.IsNullOrEmpty(weight) ? 1 : int.Parse(weight, CultureInfo.InvariantCulture);
            string arcType = XmlHelper.GetToolspecificNode(node.ChildNodes)?["arctype"]?.InnerText.Trim();
            Inhibitor = string.Equals(arcType, "inhibitor", StringComparison.OrdinalIgnoreCase);
        }

        public Node Source { get; set; }

        public Node Target { get; set; }

        /// <summary>Source, or the place a reference place stands for.</summary>
        public Node RealSource => Source is ReferencePlace r ? r.Referenced : Source;

        public Node RealTarget => Target is ReferencePlace r ? r.Referenced : Target;

        public int Weight { get; set; }

        public bool Inhibitor { get; set; }

        public override void WritePNML(XmlWriter writer)
        {
            writer.WriteStartElement("arc");
            writer.WriteAttributeString("id", Id);
            writer.WriteAttributeString("source", RealSource.Id);
            writer.WriteAttributeString("target", RealTarget.Id);
            XmlHelper.WriteText(writer, "inscription", Weight.ToString(CultureInfo.InvariantCulture));
            if (Inhibitor)
            {
                XmlHelper.WriteToolspecificStart(writer);
                writer.WriteElementString("arctype", "inhibitor");
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

        private static Node Lookup(PetriNet net, Dictionary<string, Node> nodes, string id) =>
            id != null && (nodes.TryGetValue(id, out Node node) || net.GetNodeById(id, out node)) ? node : null;
    }

    /// <summary>Drawn link from a place to the coarse transition of a subnet that references it.</summary>
    public class VisualEdge : Element
    {
        public enum VisualEdgeDirection
        {
            Direct,
            Automatic,
        }

        internal VisualEdge(PetriNet net) : base(net)
        {
        }

        public Node Source { get; internal set; }

        public Node Target { get; internal set; }

        public VisualEdgeDirection Direction { get; internal set; }

        public List<Point> Points { get; } = new List<Point>();
    }

    public class Distribution
    {
        public enum DistributionType
        {
            Exponential,
            Deterministic,
            EXPONENTIAL = Exponential,
        }

        public Distribution(DistributionType type, string rateLinearCombination)
        {
            Type = type;
            RateLinearCombination = rateLinearCombination;
        }

        public Distribution(DistributionType type, double value)
            : this(type, value.ToString("R", CultureInfo.InvariantCulture))
        {
        }

        public DistributionType Type { get; set; }

        /// <summary>Rate (or delay) as an arithmetic expression over the sensitivity parameters.</summary>
        public string RateLinearCombination { get; set; }

        public Distribution Copy() => new Distribution(Type, RateLinearCombination);
    }

    public sealed class NetTypeInfo
    {
        internal NetTypeInfo(bool hasColouredNode) => HasColouredNode = hasColouredNode;

        public bool HasColouredNode { get; }
    }
}
