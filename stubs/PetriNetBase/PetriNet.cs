// Stand-in for the host program's net model (the net editor): a net with its subnets and settings.
// Written from the analysis library's callers.
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using PetriNetBase.CPN;
using PetriNetBase.Reward;
using PetriNetBase.Sensitivity;

namespace PetriNetBase
{
    /// <summary>
    /// A net: its own elements in the order they were added, and one subnet per page. The
    /// Get* queries walk the net first, then its subnets depth-first.
    /// </summary>
    public class PetriNet
    {
        private readonly List<Element> elements = new List<Element>();
        private int lastId;

        public string Id { get; set; } = "net";

        public string Name { get; set; } = "Net";

        public string GlobalCode { get; set; }

        /// <summary>The net this one is a subnet of, or null for the root.</summary>
        public PetriNet Parent { get; private set; }

        public IReadOnlyList<Element> Elements => elements;

        public List<PetriNet> Subnets { get; } = new List<PetriNet>();

        public StateRewardConfigurationCollection StateRewardConfigurationCollection { get; set; } = new StateRewardConfigurationCollection();

        /// <summary>Filled in code only: PNML has no section for it.</summary>
        public EventRewardConfigurationCollection EventRewardConfigurationCollection { get; set; } = new EventRewardConfigurationCollection();

        public ComplexRewardConfigurationCollection ComplexRewardConfigurationCollection { get; set; } = new ComplexRewardConfigurationCollection();

        public SensitivityNetParameterCollection SensitivityNetParameterCollection { get; set; } = new SensitivityNetParameterCollection();

        public SensitivityConfigurationCollection SensitivityConfigurationCollection { get; set; } = new SensitivityConfigurationCollection();

        /// <summary>Null means the parameters take their default values.</summary>
        public SensitivityConfiguration CurrentSensitivityConfiguration { get; set; }

        public ColouredNetData ColouredNetData { get; set; }

        internal string NamePrefix => Parent == null ? string.Empty : Parent.NamePrefix + Name + "_";

        /// <summary>Places of the net and its subnets, without reference places.</summary>
        public List<Place> GetPlaces() => AllElements().OfType<Place>().Where(p => !(p is ReferencePlace)).ToList();

        public List<Place> GetNonVisualPlaces() => GetPlaces();

        public List<Transition> GetTransitions() => AllElements().OfType<Transition>().ToList();

        public IEnumerable<Edge> GetNonVisualEdges() => AllElements().OfType<Edge>().ToList();

        public void AddPlace(Place place) => Add(place);

        public void AddTransition(Transition transition) => Add(transition);

        public void AddColouredPlace(ColouredPlace place) => Add(place);

        public void AddColouredTransition(ColouredTransition transition) => Add(transition);

        public void AddEdge(Edge edge) => Add(edge);

        /// <summary>Adds an arc of weight 1 with a new id; the points are not kept.</summary>
        public Edge AddEdge(Node source, Node target, List<Point> points)
        {
            var edge = new Edge(this) { Source = source, Target = target };
            edge.GetNewID();
            Add(edge);
            return edge;
        }

        public PetriNet AddSubnet(string id, string name)
        {
            var subnet = new PetriNet { Id = id, Name = name, Parent = this };
            Subnets.Add(subnet);
            return subnet;
        }

        public CoarseTransition AddCoarseTransition(Point position, PetriNet subnet)
        {
            var coarse = new CoarseTransition(this, subnet) { Name = subnet.Name, Coordinate = position };
            coarse.GetNewID();
            Add(coarse);
            return coarse;
        }

        public PetriNet GetRootNet() => Parent == null ? this : Parent.GetRootNet();

        /// <summary>Finds a node of this net or its subnets; false (and null) if there is none.</summary>
        public bool GetNodeById(string id, out Node node)
        {
            node = AllElements().OfType<Node>().FirstOrDefault(n => n.Id == id);
            return node != null;
        }

        /// <summary>
        /// Puts a reference place for place into the subnet of coarse, and a visual edge from place to
        /// coarse into this net.
        /// </summary>
        public void CreateReferencePlaceInSubnet(Place place, CoarseTransition coarse, VisualEdge.VisualEdgeDirection direction,
            List<Point> points, out ReferencePlace referencePlace, out VisualEdge visualEdge)
        {
            referencePlace = new ReferencePlace(coarse.Subnet, place is ReferencePlace r ? r.Referenced : place);
            referencePlace.GetNewID();
            coarse.Subnet.Add(referencePlace);

            visualEdge = new VisualEdge(this) { Source = place, Target = coarse, Direction = direction };
            if (points != null)
            {
                visualEdge.Points.AddRange(points);
            }

            visualEdge.GetNewID();
            Add(visualEdge);
        }

        /// <summary>Nothing to do: new ids are checked against every id in the hierarchy.</summary>
        public void RefreshNextId()
        {
        }

        public NetTypeInfo GetNetType() =>
            new NetTypeInfo(AllElements().Any(e => e is ColouredPlace || e is ColouredTransition || e is ColouredEdge));

        /// <summary>
        /// For the root net, writes its toolspecific section (the caller writes the elements); for a
        /// subnet, writes a whole page with its coarse transition, reference places, elements and
        /// subnets.
        /// </summary>
        public void WritePNML(XmlWriter writer)
        {
            if (Parent == null)
            {
                WriteToolspecific(writer);
                return;
            }

            writer.WriteStartElement("page");
            writer.WriteAttributeString("id", Id);
            CoarseTransition coarse = Parent.elements.OfType<CoarseTransition>().FirstOrDefault(c => c.Subnet == this);
            if (coarse != null)
            {
                XmlHelper.WriteToolspecificStart(writer);
                writer.WriteStartElement("coarsetransition");
                writer.WriteAttributeString("id", coarse.Id);
                XmlHelper.WriteText(writer, "name", coarse.Name);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }

            foreach (Element element in elements.Where(e => !(e is CoarseTransition)))
            {
                element.WritePNML(writer);
            }

            foreach (PetriNet subnet in Subnets)
            {
                subnet.WritePNML(writer);
            }

            writer.WriteEndElement();
        }

        internal string NextFreeId()
        {
            var used = new HashSet<string>(AllElements().Select(e => e.Id));
            string id;
            do
            {
                lastId++;
                id = "id" + lastId.ToString(CultureInfo.InvariantCulture);
            }
            while (used.Contains(id));

            return id;
        }

        private void Add(Element element)
        {
            element.ContainingNet = this;
            elements.Add(element);
        }

        private IEnumerable<Element> AllElements() => elements.Concat(Subnets.SelectMany(s => s.AllElements()));

        private void WriteToolspecific(XmlWriter writer)
        {
            XmlHelper.WriteToolspecificStart(writer);
            if (!string.IsNullOrEmpty(GlobalCode))
            {
                writer.WriteElementString("globalcode", GlobalCode);
            }

            WriteSection(writer, "reward-configs", StateRewardConfigurationCollection);
            WriteSection(writer, "complex-reward-configs", ComplexRewardConfigurationCollection);
            WriteSection(writer, "sensitivity-parameters", SensitivityNetParameterCollection);
            WriteSection(writer, "sensitivity-configs", SensitivityConfigurationCollection);
            if (CurrentSensitivityConfiguration != null)
            {
                writer.WriteElementString("current-sensitivity-config", CurrentSensitivityConfiguration.Name);
            }

            writer.WriteEndElement();
        }

        private static void WriteSection(XmlWriter writer, string tag, ICollection section)
        {
            if (section == null || section.Count == 0)
            {
                return;
            }

            var namespaces = new XmlSerializerNamespaces();
            namespaces.Add(string.Empty, string.Empty);
            writer.WriteStartElement(tag);
            new XmlSerializer(section.GetType()).Serialize(writer, section, namespaces);
            writer.WriteEndElement();
        }
    }
}
