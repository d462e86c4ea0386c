/*
 * Bridges the Petri net model and PNML XML: it splits a net's places into groups, copies reward
 * configurations from the model's types into analysis-side types, and saves or loads nets. Loading
 * parses the document, reads the net's toolspecific settings, then its places, transitions and
 * arcs, and recurses into each page as a subnet with its coarse transition and reference places.
 * One id dictionary is shared by the whole recursion, so node ids must be unique across all pages.
 * Saving writes the top-level elements and lets each subnet write itself.
 */
namespace WELSATRO.Analysis.PetriNet.Pnml
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Xml;
    using System.Xml.Serialization;
    using WELSATRO.Analysis.PetriNet.Rewards;
    using PetriNetBase;
    using PetriNetBase.CPN;
    using PetriNetBase.PNException;
    using PetriNetBase.Reward;
    using PetriNetBase.Sensitivity;
    using PetriTool;

    public static class PetriNetHelper
    {
        /// <summary>
        /// Builds one group of place ids per subnet, in subnet order, plus a last group for the
        /// top-level net; e.g. two subnets give three groups, indices 0 and 1 for the subnets and 2
        /// for the top level.
        /// </summary>
        public static string[][] AssembleCoarsePartition(PetriNet net)
        {
            var partitionCount = net.Subnets.Count + 1;
            var partition = new string[partitionCount][];

            for (var i = 0; i < partitionCount - 1; i++)
            {
                var subnetPlaces = net.Subnets[i].GetNonVisualPlaces();
                partition[i] = subnetPlaces.Select(p => p.Id).ToArray();
            }

            // The top-level group takes every element of type Place in Elements, whereas the
            // subnet groups go through GetNonVisualPlaces.
            var mainPlaces = net.Elements.OfType<Place>();
            partition[partitionCount - 1] = mainPlaces.Select(p => p.Id).ToArray();

            return partition;
        }

        /// <summary>
        /// Cuts the net's places, in list order, into consecutive groups of k; only the last group
        /// may be shorter.
        /// </summary>
        public static string[][] AssembleKPartition(this PetriNet net, int k)
        {
            var places = net.GetNonVisualPlaces();

            // Ceiling division: 10 places with k = 4 give 3 groups of sizes 4, 4 and 2; no places
            // give an empty array, and k = 0 throws DivideByZeroException.
            var numberOfElements = places.Count / k;

            if (places.Count % k != 0)
            {
                numberOfElements++;
            }

            var partition = new string[numberOfElements][];

            var placeIndex = 0;
            var placesLeft = places.Count;
            for (var i = 0; i < numberOfElements; i++)
            {
                var numPlaces = Math.Min(placesLeft, k);
                partition[i] = new string[numPlaces];
                for (var j = 0; j < numPlaces; j++) 
                {
                    partition[i][j] = places[placeIndex].Id;
                    placeIndex++;
                    placesLeft--;
                }
            }

            return partition;
        }

        /// <summary>
        /// Each Map overload copies one configuration into the analysis-side type of the same
        /// configuration name; the list helpers apply it to every item of a collection.
        /// </summary>
        public static List<RewardBasedRewardConfiguration> MapComplexRewards(IEnumerable<ComplexRewardConfiguration> collection)
        {
            return new List<RewardBasedRewardConfiguration>(collection.Select(cr => Map(cr)));
        }

        public static RewardBasedRewardConfiguration Map(this ComplexRewardConfiguration complexReward)
        {
            return new RewardBasedRewardConfiguration(complexReward.ConfigurationName)
            {
                RewardExpression = complexReward.RewardExpression
            };
        }

        public static List<EventBasedRewardConfiguration> MapEventRewards(IEnumerable<EventRewardConfiguration> collection)
        {
            return new List<EventBasedRewardConfiguration>(collection.Select(er => Map(er)));
        }

        /// <summary>
        /// The selected transition ids are put into a new HashSet, so the result does not share
        /// that collection with the source.
        /// </summary>
        public static EventBasedRewardConfiguration Map(this EventRewardConfiguration eventReward)
        {
            return new EventBasedRewardConfiguration(eventReward.ConfigurationName)
            {
                CtlSource = eventReward.CtlSource,
                CtlTarget = eventReward.CtlTarget,
                Function = eventReward.Function,
                SelectedTransitionIds = new HashSet<string>(eventReward.SelectedTransitionIds)
            };
        }

        public static List<StateBasedRewardConfiguration> MapStateRewards(IEnumerable<StateRewardConfiguration> collection)
        {
            return new List<StateBasedRewardConfiguration>(collection.Select(sr => Map(sr)));
        }

        /// <summary>
        /// Rebuilds the CTL, place-rate and transition-impulse reward lists item by item, copying
        /// each expression, element id and scale factor.
        /// </summary>
        public static StateBasedRewardConfiguration Map(this StateRewardConfiguration stateReward)
        {
            return new StateBasedRewardConfiguration(stateReward.ConfigurationName)
            {
                CtlBasedRewards = new List<CtlBasedReward>(stateReward.CtlBasedRewards.Select(ctl => new CtlBasedReward
                {
                    CtlExpression = ctl.CtlExpression,
                    RewardExpression = ctl.RewardExpression,
                })),
                PlaceRateRewards = new List<SimpleElementReward>(stateReward.PlaceRateRewards.Select(pr => new SimpleElementReward
                {
                    ElementId = pr.ElementId,
                    ScaleFactor = pr.ScaleFactor
                })),
                TransitionImpulseRewards = new List<SimpleElementReward>(stateReward.TransitionImpulseRewards.Select(tr => new SimpleElementReward
                {
                    ElementId = tr.ElementId,
                    ScaleFactor = tr.ScaleFactor
                }))
            };
        }

        /// <summary>
        /// Starts from a new empty net and fills it through ReadEPNMLFromXml; parse and load errors
        /// propagate to the caller.
        /// </summary>
        public static PetriNet LoadPetriNetFromXml(string pnmlContent)
        {
            PetriNet net = new PetriNet();
            ReadEPNMLFromXml(pnmlContent, ref net);
            return net;
        }

        /// <summary>
        /// Same as LoadPetriNetFromXml, but the document is read from a file path.
        /// </summary>
        public static PetriNet LoadPetriNetFromFile(string pnmlFileName)
        {
            PetriNet net = new PetriNet();
            ReadEPNMLFromFile(pnmlFileName, ref net);
            return net;
        }

        /// <summary>
        /// Returns null on success and the exception message on any failure, so callers must check
        /// the result rather than catch.
        /// </summary>
        public static string SavePetriNetToPNML(PetriNet net, string pnmlPath)
        {
            try
            {
                using (XmlTextWriter pnmlWriter = new XmlTextWriter(pnmlPath, Encoding.UTF8))
                {
                    pnmlWriter.Formatting = Formatting.Indented;
                    pnmlWriter.Indentation = 5;
                    pnmlWriter.WriteStartDocument();
                    pnmlWriter.WriteStartElement("pnml");
                    pnmlWriter.WriteStartElement("net");
                    pnmlWriter.WriteAttributeString("id", net.Id);

                    // HasColouredNode picks the PNML grammar: symmetric net when it is true, plain
                    // place/transition net otherwise.
                    if (net.GetNetType().HasColouredNode)
                    {
                        pnmlWriter.WriteAttributeString("type", "http://www.pnml.org/version-2009/grammar/symmetricnet");
                    }
                    else
                    {
                        pnmlWriter.WriteAttributeString("type", "http://www.pnml.org/version-2009/grammar/ptnet");
                    }

                    pnmlWriter.WriteStartElement("name");
                    pnmlWriter.WriteElementString("text", net.Name);
                    pnmlWriter.WriteEndElement();

                    net.WritePNML(pnmlWriter);

                    foreach (var element in net.Elements)
                    {
                        // Coarse transitions and reference places are skipped here; on load they
                        // are recreated from each page's toolspecific coarsetransition block and
                        // its referencePlace elements.
                        if (element is CoarseTransition || element is ReferencePlace)
                        {
                            continue;
                        }

                        element.WritePNML(pnmlWriter);
                    }

                    foreach (PetriNet subnet in net.Subnets)
                    {
                        subnet.WritePNML(pnmlWriter);
                    }

                    // These close net and pnml in that order; disposing the writer then flushes
                    // and closes the file.
                    pnmlWriter.WriteEndElement();
                    pnmlWriter.WriteEndElement();
                }
            }
            catch (Exception e)
            {
                return e.Message;
            }

            return null;
        }

        /// <summary>
        /// Fills pn from a parsed document in a fixed order: toolspecific settings, declaration,
        /// places, transitions, arcs, then pages as subnets, and finally id maintenance.
        /// </summary>
        private static void ReadEPNMLFromXmlDoc(XmlDocument xdoc, ref PetriNet pn)
        {
            try
            {
                // These static XmlHelper settings are set before any element is parsed and stay
                // set after this method returns.
                XmlHelper.ToolName = "Petri.NET";
                XmlHelper.ToolVersion = FileHandlingHelper.ToolVersion;

                XmlElement root = xdoc.DocumentElement;
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(xdoc.NameTable);
                // Binds the prefix x to the root's namespace so that the XPath queries below, such
                // as x:place, match elements in a namespaced PNML file.
                nsmgr.AddNamespace("x", root.NamespaceURI);

                // GetElementsByTagName searches all descendants, so this takes the first net
                // element in document order.
                XmlNode eNetChild = root.GetElementsByTagName("net")[0];
                pn.Id = eNetChild.Attributes["id"].InnerText;

                if (eNetChild["name"] != null)
                {
                    pn.Name = XmlHelper.GetTextOrValue(eNetChild["name"]);
                }
                else
                {
                    pn.Name = "Net";
                }

                // When the net holds no places or transitions directly but has pages, its first
                // page becomes the content root; pages inside that page are then read as subnets.
                if (eNetChild.SelectNodes("x:place", nsmgr).Count == 0 && eNetChild.SelectNodes("x:transition", nsmgr).Count == 0 && eNetChild.SelectNodes("x:page", nsmgr).Count > 0)
                {
                    eNetChild = eNetChild.SelectNodes("x:page", nsmgr)[0];
                }

                XmlNode netToolspecific = XmlHelper.GetToolspecificNode(eNetChild.ChildNodes);

                if (netToolspecific != null)
                {
                    if (netToolspecific["globalcode"] != null)
                    {
                        pn.GlobalCode = netToolspecific["globalcode"].InnerText;
                    }

                    // Each optional block is deserialized by GetObjectFromXml from its first child
                    // element and replaces the matching collection on the net.
                    if (netToolspecific["reward-configs"] != null)
                    {
                        StateRewardConfigurationCollection rewardConfigurations = GetObjectFromXml<StateRewardConfigurationCollection>(
                            netToolspecific, "reward-configs");
                        pn.StateRewardConfigurationCollection = rewardConfigurations;
                    }

                    if (netToolspecific["complex-reward-configs"] != null)
                    {
                        ComplexRewardConfigurationCollection complexRewardConfigurations = 
                            GetObjectFromXml<ComplexRewardConfigurationCollection>(
                            netToolspecific, "complex-reward-configs");
                        pn.ComplexRewardConfigurationCollection = complexRewardConfigurations;
                    }

                    if (netToolspecific["sensitivity-parameters"] != null)
                    {
                        SensitivityNetParameterCollection sensitivityNetParameter = GetObjectFromXml<SensitivityNetParameterCollection>(
                            netToolspecific, "sensitivity-parameters");
                        pn.SensitivityNetParameterCollection = sensitivityNetParameter;
                    }

                    if (netToolspecific["sensitivity-configs"] != null)
                    {
                        SensitivityConfigurationCollection sensitivityConfigurations = GetObjectFromXml<SensitivityConfigurationCollection>(
                            netToolspecific, "sensitivity-configs");
                        pn.SensitivityConfigurationCollection = sensitivityConfigurations;
                    }

                    // Looked up by name in the collection read just above, so it must come after
                    // sensitivity-configs; no match gives null and more than one match throws
                    // InvalidOperationException.
                    if (netToolspecific["current-sensitivity-config"] != null)
                    {
                        string configurationName = netToolspecific["current-sensitivity-config"].InnerText;
                        pn.CurrentSensitivityConfiguration = pn.SensitivityConfigurationCollection.SingleOrDefault(
                            sc => sc.Name == configurationName);
                    }
                }

                var declNode = eNetChild["declaration"];
                if (declNode != null)
                {
                    pn.ColouredNetData = new ColouredNetData(pn, declNode);
                }

                // Maps every node id to its node; it is handed to all subnet reads so arcs can
                // resolve endpoints and duplicate ids across pages are rejected.
                var idDictionary = new Dictionary<string, Node>();

                foreach (XmlNode ePlace in eNetChild.SelectNodes("x:place", nsmgr))
                {
                    Node p;
                    // A type child marks a coloured place; likewise a condition child marks a
                    // coloured transition and an hlinscription child a coloured arc.
                    if (ePlace["type"] == null)
                    {
                        var place = new Place(pn, ePlace);
                        pn.AddPlace(place);
                        p = place;
                    }
                    else
                    {
                        var place = new ColouredPlace(pn, ePlace);
                        pn.AddColouredPlace(place);
                        p = place;
                    }


                    // Ids are checked against every node read so far, including those of other
                    // pages, and a duplicate aborts the whole load.
                    if (idDictionary.ContainsKey(p.Id))
                    {
                        throw new InvalidOperationException("Error! Already contains place with ID: " + p.Id);
                    }

                    idDictionary.Add(p.Id, p);
                }

                foreach (XmlNode eTransition in eNetChild.SelectNodes("x:transition", nsmgr))
                {
                    Node t;
                    if (eTransition["condition"] == null)
                    {
                        var transition = new Transition(pn, eTransition);
                        pn.AddTransition(transition);
                        t = transition;
                    }
                    else
                    {
                        var transition = new ColouredTransition(pn, eTransition);
                        pn.AddColouredTransition(transition);
                        t = transition;
                    }

                    if (idDictionary.ContainsKey(t.Id))
                    {
                        throw new InvalidOperationException("Error! Already contains transition with ID: " + t.Id);
                    }

                    idDictionary.Add(t.Id, t);
                }

                // Arcs are read after all places and transitions of this level so their endpoints
                // are already in idDictionary.
                foreach (XmlNode eArc in eNetChild.SelectNodes("x:arc", nsmgr))
                {
                    Edge newEdge;
                    if (eArc["hlinscription"] == null)
                    {
                        newEdge = new Edge(pn, eArc, idDictionary);
                    }
                    else
                    {
                        newEdge = new ColouredEdge(pn, eArc, idDictionary);
                    }

                    // An arc whose Source or Target is null after construction is left out of the
                    // net without an error.
                    if (newEdge.Source != null && newEdge.Target != null)
                    {
                        pn.AddEdge(newEdge);
                    }
                }

                foreach (var ePage in eNetChild.SelectNodes("x:page", nsmgr))
                {
                    ReadEPNMLSubnet(ePage as XmlNode, pn, idDictionary, nsmgr);
                }

                // Runs only after the whole tree of subnets has been loaded.
                pn.RefreshNextId();
                MaintainVisualEdgeIDs(pn);
            }
            catch (PetriNetException e)
            {
                // Both handlers print the message and rethrow with throw; so the caller receives
                // the original exception and stack trace.
                Console.WriteLine(e.ErrorMessage);
                throw;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                throw;
            }
        }

        public static void ReadEPNMLFromXml(string pnmlContent, ref PetriNet pn)
        {
            var xdoc = new XmlDocument();
            // A null resolver stops the document from fetching external resources such as DTDs or
            // external entities while loading.
            xdoc.XmlResolver = null;
            xdoc.LoadXml(pnmlContent);

            ReadEPNMLFromXmlDoc(xdoc, ref pn);
        }

        public static void ReadEPNMLFromFile(string fileName, ref PetriNet pn)
        {
            var xdoc = new XmlDocument();
            xdoc.XmlResolver = null;
            xdoc.Load(fileName);

            ReadEPNMLFromXmlDoc(xdoc, ref pn);
        }

        /// <summary>
        /// Calls GetNewID on each VisualEdge of the net and, recursively, of every nested subnet.
        /// </summary>
        private static void MaintainVisualEdgeIDs(PetriNet pn)
        {
            foreach (var e in pn.Elements)
            {
                if (e is VisualEdge)
                {
                    e.GetNewID();
                }
            }

            foreach (PetriNet subnet in pn.Subnets)
            {
                MaintainVisualEdgeIDs(subnet);
            }
        }

        /// <summary>
        /// Reads one page as a subnet of parent: creates the subnet and its coarse transition,
        /// applies the page's toolspecific coarsetransition settings, then reads reference places,
        /// places, transitions, arcs and nested pages.
        /// </summary>
        private static void ReadEPNMLSubnet(XmlNode actual, PetriNet parent, Dictionary<string, Node> idDictionary, XmlNamespaceManager nsmgr)
        {
            string subnetId = actual.Attributes["id"].InnerText;
            var subnet = parent.AddSubnet(subnetId, subnetId);
            // The coarse transition starts at (100, 100), which stays its position if no graphics
            // position is read below.
            var subnetTransition = parent.AddCoarseTransition(new Point(100, 100), subnet);

            // Any failure in this block, such as a page without a toolspecific or coarsetransition
            // node, is swallowed and leaves the remaining defaults in place; the subnet's content
            // is still read.
            try
            {
                XmlNode toolspecific = XmlHelper.GetToolspecificNode(actual.ChildNodes);
                XmlNode ePage = toolspecific["coarsetransition"];

                subnetTransition.Id = ePage.Attributes["id"].InnerText;

                if (ePage["name"] != null)
                {
                    subnetTransition.Name = XmlHelper.GetTextOrValue(ePage["name"]);
                }
                else
                {
                    subnetTransition.Name = subnetId;
                }

                // Each visual property has its own try so one missing or malformed value does not
                // stop the others.
                XmlNode graphicsNode;
                try
                {
                    graphicsNode = ePage["graphics"];
                    subnetTransition.FillColor = ColorTranslator.FromHtml(graphicsNode["fill"].Attributes["color"].InnerText);
                }
                catch
                {
                }

                try
                {
                    graphicsNode = ePage["graphics"];
                    subnetTransition.BorderColor = ColorTranslator.FromHtml(graphicsNode["line"].Attributes["color"].InnerText);
                }
                catch
                {
                }

                try
                {
                    graphicsNode = ePage["graphics"];
                    int posX = int.Parse(graphicsNode["position"].Attributes["x"].InnerText);
                    int posY = int.Parse(graphicsNode["position"].Attributes["y"].InnerText);
                    subnetTransition.Coordinate = new Point(posX, posY);
                }
                catch
                {
                    subnetTransition.Coordinate = new Point(100, 100);
                }

                try
                {
                    subnetTransition.TextAlign = (Directions)Enum.Parse(typeof(Directions), ePage["textalign"].InnerText);
                }
                catch
                {
                }

                // Name visibility is false only when the attribute reads exactly false; any other
                // value or a missing node makes it visible.
                try
                {
                    if (ePage["textvisible"].Attributes["visible"].InnerText == "false")
                    {
                        subnetTransition.NameVisible = false;
                    }
                    else
                    {
                        subnetTransition.NameVisible = true;
                    }
                }
                catch
                {
                    subnetTransition.NameVisible = true;
                }
            }
            catch
            {
            }

            // Reference places are read before this page's own places, so they can only point to
            // nodes already loaded when this page is reached.
            foreach (XmlNode eReferencePlace in actual.SelectNodes("x:referencePlace", nsmgr))
            {
                string refNodeId = eReferencePlace.Attributes["refid"].InnerText;

                Node refNodeAny;
                subnet.GetRootNet().GetNodeById(refNodeId, out refNodeAny);

                VisualEdge newVisualEdge;
                ReferencePlace newRefPlace;
                // The cast throws InvalidCastException if the referenced node is not a Place.
                Place refNodeAnyAsPlace = (Place)refNodeAny;
                // The reference place and its visual edge are created in the net that holds the
                // referenced place, then given the id from the file and its stored properties.
                refNodeAny.ContainingNet.CreateReferencePlaceInSubnet(refNodeAnyAsPlace, subnetTransition, VisualEdge.VisualEdgeDirection.Automatic, null, out newRefPlace, out newVisualEdge);
                ((Element)newRefPlace).Id = eReferencePlace.Attributes["id"].InnerText;
                newRefPlace.LoadPropertiesFromPNML(eReferencePlace);

                XmlNode refToolspecific = XmlHelper.GetToolspecificNode(eReferencePlace.ChildNodes);

                // Bend points come from the position children of the visualedge block; a missing
                // block is ignored.
                try
                {
                    foreach (XmlNode eVisualEdge in refToolspecific["visualedge"].ChildNodes)
                    {
                        if (eVisualEdge.LocalName == "position")
                        {
                            newVisualEdge.Points.Add(XmlHelper.GetPointFromNode(eVisualEdge));
                        }
                    }
                }
                catch
                {
                }

                try
                {
                    if (refToolspecific["textvisible"].GetAttribute("visible") == "false")
                    {
                        newRefPlace.NameVisible = false;
                    }
                    else
                    {
                        newRefPlace.NameVisible = true;
                    }
                }
                catch
                {
                }
            }

            // Same handling as for the top-level net, but nodes are added to the subnet and keep
            // filling the shared idDictionary.
            foreach (XmlNode ePlace in actual.SelectNodes("x:place", nsmgr))
            {
                Node p;
                if (ePlace["type"] == null)
                {
                    var place = new Place(subnet, ePlace);
                    subnet.AddPlace(place);
                    p = place;
                }
                else
                {
                    var place = new ColouredPlace(subnet, ePlace);
                    subnet.AddColouredPlace(place);
                    p = place;
                }

                if (idDictionary.ContainsKey(p.Id))
                {
                    throw new InvalidOperationException("Error! Already contains place with ID: " + p.Id);
                }

                idDictionary.Add(p.Id, p);
            }

            foreach (XmlNode eTransition in actual.SelectNodes("x:transition", nsmgr))
            {
                Node t;
                if (eTransition["condition"] == null)
                {
                    var transition = new Transition(subnet, eTransition);
                    subnet.AddTransition(transition);
                    t = transition;
                }
                else
                {
                    var transition = new ColouredTransition(subnet, eTransition);
                    subnet.AddColouredTransition(transition);
                    t = transition;
                }

                if (idDictionary.ContainsKey(t.Id))
                {
                    throw new InvalidOperationException("Error! Already contains transition with ID: " + t.Id);
                }

                idDictionary.Add(t.Id, t);
            }

            // The shared dictionary passed here also holds the nodes read from earlier pages and
            // levels.
            foreach (XmlNode eArc in actual.SelectNodes("x:arc", nsmgr))
            {
                Edge newEdge;
                if (eArc["hlinscription"] == null)
                {
                    newEdge = new Edge(subnet, eArc, idDictionary);
                }
                else
                {
                    newEdge = new ColouredEdge(subnet, eArc, idDictionary);
                }

                if (newEdge.Source != null && newEdge.Target != null)
                {
                    subnet.AddEdge(newEdge);
                }
            }

            // Nested pages are found by LocalName over direct children rather than by XPath, and
            // each becomes a subnet of this subnet, read depth-first.
            foreach (XmlNode ePage in actual.ChildNodes)
            {
                if (ePage.LocalName == "page")
                {
                    ReadEPNMLSubnet(ePage, subnet, idDictionary, nsmgr);
                }
            }
        }

        /// <summary>
        /// Deserializes the first child element under the given tag as T with XmlSerializer; if the
        /// tag has no child, FirstChild is null and the call throws NullReferenceException.
        /// </summary>
        private static T GetObjectFromXml<T>(XmlNode toolspecific, string tag)
            where T: class
        {
            string xmlToConvert = toolspecific[tag].FirstChild.OuterXml;

            XmlSerializer serializer = new XmlSerializer(typeof(T));

            using (StringReader stringReader = new StringReader(xmlToConvert))
            {
                return (T)serializer.Deserialize(stringReader);
            }
        }
    }
}
