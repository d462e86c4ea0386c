/*
 * Reads an ePNML document into an existing net object. It parses the XML and takes the first net
 * element. It then loads tool-specific settings, XML-serialized reward and sensitivity
 * collections, coloured declarations, places, transitions and arcs. Every page element becomes a
 * subnet through ReadEPNMLSubnet, which recurses for nested pages. One ID dictionary is shared by
 * the whole hierarchy, so arcs resolve nodes by ID and a repeated place or transition ID at any
 * level aborts the load. Afterwards the next free ID is refreshed and all visual edges get new
 * IDs.
 */
using WELSATRO.Analysis.PetriNet.Rewards;
using PetriNetBase;
using PetriNetBase.CPN;
using PetriNetBase.PNException;
using PetriNetBase.Reward;
using PetriNetBase.Sensitivity;
using PetriTool;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace WELSATRO.Analysis.PetriNet.Pnml
{
    /// <summary>
    /// Copy of the PetriNetBase.PnmlLoader class, because the original class uses the class colourMemoryStructure
    /// which is not public anymore
    /// </summary>
    public static class PnmlLoader
    {
        #region extensible netfile ePNML

        /// <summary>
        /// Load the given ePNML file
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="pn"></param>
        public static void ReadEPNML(string fileName, ref PetriNetBase.PetriNet pn)
        {
            // Any exception is written to the console and rethrown unchanged; PetriNetException
            // reports its ErrorMessage, other exceptions their Message.
            try
            {
                // Both are static properties, so they are set process-wide before any parsing
                // starts.
                PetriNetBase.XmlHelper.ToolName = "Petri.NET";
                PetriNetBase.XmlHelper.ToolVersion = FileHandlingHelper.ToolVersion;

                //define stream and xml file
                FileStream s = File.Open(fileName, FileMode.Open, FileAccess.Read);
                System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                // Null settings mean default XmlReaderSettings; Load reads the whole document into
                // memory, which is why the stream can be closed right after it.
                System.Xml.XmlReader xmlReader = System.Xml.XmlReader.Create(s, null);
                xmlDoc.Load(xmlReader);
                s.Close();

                // define namespaces
                System.Xml.XmlElement xmlRoot = xmlDoc.DocumentElement;
                System.Xml.XmlNamespaceManager nsmgr;
                nsmgr = new System.Xml.XmlNamespaceManager(xmlDoc.NameTable);
                // XPath needs a prefix to match elements in a default namespace, so 'x' is bound
                // to the root's namespace URI and every later query uses 'x:place', 'x:arc' and so
                // on.
                nsmgr.AddNamespace("x", xmlRoot.NamespaceURI);

                //set netid and find net or page element
                System.Xml.XmlNode rootnode = xmlRoot.GetElementsByTagName("net")[0];
                pn.Id = rootnode.Attributes["id"].InnerText;
                // Without a name element the net is called 'Net'.
                if (rootnode["name"] != null)
                    pn.Name = PetriNetBase.XmlHelper.GetTextOrValue(rootnode["name"]);
                else
                    pn.Name = "Net";

                // fix to handle ePNML without a net element
                if ((rootnode.SelectNodes("x:place", nsmgr).Count == 0) && (rootnode.SelectNodes("x:transition", nsmgr).Count == 0) && (rootnode.SelectNodes("x:page", nsmgr).Count > 0))
                    rootnode = rootnode.SelectNodes("x:page", nsmgr)[0];

                // tool specific data
                System.Xml.XmlNode pntoolspecific = PetriNetBase.XmlHelper.GetToolspecificNode(rootnode.ChildNodes);

                if (pntoolspecific != null)
                {
                    // Each entry is optional and is read only when its element is present.
                    if (pntoolspecific["globalcode"] != null)
                        pn.GlobalCode = pntoolspecific["globalcode"].InnerText;

                    // import reward configurations
                    if (pntoolspecific["reward-configs"] != null)
                    {
                        // The element's first child is deserialized with XmlSerializer via
                        // GetObjectFromXml.
                        StateRewardConfigurationCollection rc = GetObjectFromXml<StateRewardConfigurationCollection>(pntoolspecific, "reward-configs");
                        pn.StateRewardConfigurationCollection = rc;
                    }

                    if (pntoolspecific["complex-reward-configs"] != null)
                    {
                        ComplexRewardConfigurationCollection rc = GetObjectFromXml<ComplexRewardConfigurationCollection>(pntoolspecific, "complex-reward-configs");
                        pn.ComplexRewardConfigurationCollection = rc;
                    }

                    if (pntoolspecific["sensitivity-parameters"] != null)
                    {
                        SensitivityNetParameterCollection rc = GetObjectFromXml<SensitivityNetParameterCollection>(pntoolspecific, "sensitivity-parameters");
                        pn.SensitivityNetParameterCollection = rc;
                    }

                    if (pntoolspecific["sensitivity-configs"] != null)
                    {
                        SensitivityConfigurationCollection rc = GetObjectFromXml<SensitivityConfigurationCollection>(pntoolspecific, "sensitivity-configs");
                        pn.SensitivityConfigurationCollection = rc;
                    }

                    if (pntoolspecific["current-sensitivity-config"] != null)
                    {
                        string currentSensitivityName = pntoolspecific["current-sensitivity-config"].InnerText;
                        // Resolved by name against the collection loaded above, or against
                        // whatever pn already held if sensitivity-configs was absent;
                        // SingleOrDefault gives null for no match and throws when two
                        // configurations share the name.
                        pn.CurrentSensitivityConfiguration = pn.SensitivityConfigurationCollection.SingleOrDefault(sc => sc.Name == currentSensitivityName);
                    }
                }

                // coloured Petri net data            
                System.Xml.XmlNode declaration = rootnode["declaration"];
                // A declaration element under rootnode attaches coloured-net data before any place
                // or transition is created.
                if (declaration != null)
                {
                    pn.ColouredNetData = new ColouredNetData(pn, declaration);
                }

                // pages, places, transitions, arcs etc.
                Dictionary<string, Node> idDictionary = new Dictionary<string, Node>();

                foreach (System.Xml.XmlNode node in rootnode.SelectNodes("x:place", nsmgr))
                {
                    Node n;
                    // A child 'type' element marks a coloured place; likewise 'condition' marks a
                    // coloured transition and 'hlinscription' a coloured arc.
                    if (node["type"] == null)
                    {
                        Place p = new Place(pn, node);
                        pn.AddPlace(p);
                        n = p;
                    }
                    else
                    {
                        ColouredPlace p = new ColouredPlace(pn, node);
                        pn.AddColouredPlace(p);
                        n = p;
                    }

                    // The duplicate check runs after the place was already added to pn, so on a
                    // repeated ID the net holds both and the load aborts.
                    if (idDictionary.ContainsKey(n.Id))
                        throw new InvalidOperationException("Error! Already contains place with ID: " + n.Id);

                    idDictionary.Add(n.Id, n);
                }
                foreach (System.Xml.XmlNode node in rootnode.SelectNodes("x:transition", nsmgr))
                {
                    Node n;
                    if (node["condition"] == null)
                    {
                        Transition t = new Transition(pn, node);
                        pn.AddTransition(t);
                        n = t;
                    }
                    else
                    {
                        ColouredTransition t = new ColouredTransition(pn, node);
                        pn.AddColouredTransition(t);
                        n = t;
                    }

                    if (idDictionary.ContainsKey(n.Id))
                        throw new InvalidOperationException("Error! Already contains transition with ID: " + n.Id);

                    idDictionary.Add(n.Id, n);
                }

                // read all arcs
                foreach (System.Xml.XmlNode node in rootnode.SelectNodes("x:arc", nsmgr))
                {
                    Edge e;
                    if (node["hlinscription"] == null)
                    {
                        e = new Edge(pn, node, idDictionary);
                    }
                    else
                    {
                        e = new ColouredEdge(pn, node, idDictionary);
                    }
                    // An arc whose Source or Target came out null is skipped without error.
                    if ((e.Source != null) && (e.Target != null))
                        pn.AddEdge(e);
                }

                // read subnets
                foreach (System.Xml.XmlNode node in rootnode.SelectNodes("x:page", nsmgr))
                {
                    ReadEPNMLSubnet(node, pn, idDictionary, nsmgr);
                }

                // RefreshNextId runs only after every element, subnets included, has been loaded.
                pn.RefreshNextId();
                // The visual edges created for reference places get fresh IDs here, once all
                // loaded IDs exist.
                MaintainVisualEdgeIDs(pn);
            }
            catch (PetriNetException pne)
            {
                Console.WriteLine(pne.ErrorMessage);
                throw;
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message);
                throw;
            }
        }

        /// <summary>
        /// Walks the subnet tree depth-first and calls GetNewID on every VisualEdge found in each
        /// net's Elements.
        /// </summary>
        private static void MaintainVisualEdgeIDs(PetriNetBase.PetriNet pn)
        {
            foreach (Element element in pn.Elements)
            {
                if (element is VisualEdge)
                {
                    element.GetNewID();
                }
            }

            foreach (PetriNetBase.PetriNet net in pn.Subnets)
            {
                MaintainVisualEdgeIDs(net);
            }
        }

        /// <summary>
        /// Read subnet from ePNML file
        /// </summary>
        /// <param name="actual"></param>
        /// <param name="parent"></param>
        /// <param name="idDictionary"></param>
        /// <param name="nsmgr"></param>
        private static void ReadEPNMLSubnet(System.Xml.XmlNode actual, PetriNetBase.PetriNet parent, Dictionary<string, Node> idDictionary, System.Xml.XmlNamespaceManager nsmgr)
        {
            //Create the subnet
            string submodelname = actual.Attributes["id"].InnerText; //connect the ID to the name of the subnet in order to keep our IDs in MEMBERMAKER style
            // AddSubnet attaches the new net under parent; nested pages later pass this subnet as
            // their parent.
            PetriNetBase.PetriNet subnet = parent.AddSubnet(submodelname, submodelname);

            // Add the coarsetransition + reference
            CoarseTransition coarse = parent.AddCoarseTransition(new Point(100, 100), subnet);

            System.Xml.XmlNode tempNode;
            // The outer catch swallows every failure in this block. Without a toolspecific or
            // coarsetransition node, the coarse transition keeps the ID and name
            // AddCoarseTransition gave it.
            try
            {
                tempNode = XmlHelper.GetToolspecificNode(actual.ChildNodes);
                System.Xml.XmlNode msNode = tempNode["coarsetransition"];
                coarse.Id = msNode.Attributes["id"].InnerText;
                if (msNode["name"] != null)
                    coarse.Name = XmlHelper.GetTextOrValue(msNode["name"]);
                else
                    coarse.Name = submodelname;

                //Set graphic of the coarse transition
                try
                {
                    // Fill colour, border colour, position, alignment and name visibility each sit
                    // in their own try, so one missing or malformed value does not stop the
                    // others.
                    tempNode = msNode["graphics"];
                    coarse.FillColor = ColorTranslator.FromHtml(tempNode["fill"].Attributes["color"].InnerText);
                }
                catch { }
                try
                {
                    tempNode = msNode["graphics"];
                    coarse.BorderColor = ColorTranslator.FromHtml(tempNode["line"].Attributes["color"].InnerText);
                }
                catch { }
                try
                {
                    tempNode = msNode["graphics"];
                    // A missing or non-integer coordinate falls back to (100, 100).
                    int x = int.Parse(tempNode["position"].Attributes["x"].InnerText);
                    int y = int.Parse(tempNode["position"].Attributes["y"].InnerText);
                    coarse.Coordinate = new Point(x, y);
                }
                catch
                {
                    coarse.Coordinate = new Point(100, 100);
                }

                // Textalignment & -visbility
                try
                {
                    // Enum.Parse is case-sensitive and throws on unknown names, in which case
                    // TextAlign is left as it was.
                    coarse.TextAlign = (Directions)Enum.Parse(typeof(Directions), msNode["textalign"].InnerText);
                }
                catch { }
                try
                {
                    string txtvisible = msNode["textvisible"].Attributes["visible"].InnerText;
                    // Only the exact text 'false' hides the name; any other value, or a missing
                    // element, shows it.
                    if (txtvisible == "false")
                        coarse.NameVisible = false;
                    else
                        coarse.NameVisible = true;
                }
                catch
                {
                    coarse.NameVisible = true;
                }
            }
            catch { }// must be backward compatible!        

            // All places; copy places that are referenced by arcs
            foreach (System.Xml.XmlNode node in actual.SelectNodes("x:referencePlace", nsmgr))
            {
                string refID = node.Attributes["refid"].InnerText;
                Node tmpnode;
                // The refid is looked up from the root net, so the referenced place may live at
                // any level; a node that is not a Place makes the cast throw, and this loop has no
                // catch.
                subnet.GetRootNet().GetNodeById(refID, out tmpnode);
                // Runs on the net that owns the referenced place and links it to this page's
                // coarse transition by a Direct visual edge, returning the new reference place and
                // that edge.
                tmpnode.ContainingNet.CreateReferencePlaceInSubnet((Place)tmpnode, coarse, VisualEdge.VisualEdgeDirection.Direct, null, out ReferencePlace p, out VisualEdge e);
                // The generated ID is replaced by the one from the file before the other
                // properties are loaded.
                p.Id = node.Attributes["id"].InnerText;
                p.LoadPropertiesFromPNML(node);

                // now load pos from pnml :-/
                System.Xml.XmlNode toolspec = XmlHelper.GetToolspecificNode(node.ChildNodes);
                try
                {
                    // Bend points of the visual edge are appended from its position children; a
                    // missing toolspecific or visualedge node leaves the edge without extra
                    // points.
                    foreach (System.Xml.XmlNode n2 in toolspec["visualedge"].ChildNodes)
                    {
                        if (n2.LocalName == "position")
                            e.Points.Add(XmlHelper.GetPointFromNode(n2));
                    }
                }
                catch { }

                // Textalignment & -visbility
                try
                {
                    // An absent visible attribute yields an empty string and so shows the name; an
                    // absent textvisible element throws and leaves NameVisible unchanged.
                    string txtvisible = toolspec["textvisible"].GetAttribute("visible");
                    if (txtvisible == "false")
                        p.NameVisible = false;
                    else
                        p.NameVisible = true;
                }
                catch
                {
                }
            }

            // Places, transitions and arcs now load as at top level but into the subnet, still
            // sharing idDictionary, so IDs must be unique across all pages.
            foreach (System.Xml.XmlNode node in actual.SelectNodes("x:place", nsmgr))
            {
                Node n;
                if (node["type"] == null)
                {
                    Place p = new Place(subnet, node);
                    subnet.AddPlace(p);
                    n = p;
                }
                else
                {
                    ColouredPlace p = new ColouredPlace(subnet, node);
                    subnet.AddColouredPlace(p);
                    n = p;
                }
                if (idDictionary.ContainsKey(n.Id))
                    throw new InvalidOperationException("Error! Already contains place with ID: " + n.Id);

                idDictionary.Add(n.Id, n);
            }

            // all transitions
            foreach (System.Xml.XmlNode node in actual.SelectNodes("x:transition", nsmgr))
            {
                Node n;
                if (node["condition"] == null)
                {
                    Transition t = new Transition(subnet, node);
                    subnet.AddTransition(t);
                    n = t;
                }
                else
                {
                    ColouredTransition t = new ColouredTransition(subnet, node);
                    subnet.AddColouredTransition(t);
                    n = t;
                }
                if (idDictionary.ContainsKey(n.Id))
                    throw new InvalidOperationException("Error! Already contains transition with ID: " + n.Id);

                idDictionary.Add(n.Id, n);
            }

            // all arcs
            foreach (System.Xml.XmlNode node in actual.SelectNodes("x:arc", nsmgr))
            {
                Edge e;
                if (node["hlinscription"] == null)
                {
                    e = new Edge(subnet, node, idDictionary);
                }
                else
                {
                    e = new ColouredEdge(subnet, node, idDictionary);
                }

                // As at top level, arcs with a null endpoint are dropped.
                if ((e.Source != null) && (e.Target != null))
                    subnet.AddEdge(e);
            }

            // read the subnets
            foreach (System.Xml.XmlNode node in actual.ChildNodes)
            {
                if (node.LocalName == "page")
                    ReadEPNMLSubnet(node, subnet, idDictionary, nsmgr);
            }
        }

        /// <summary>
        /// Takes the first child of the named element, turns it back into XML text and deserializes
        /// that as T. The child's root element must be the one XmlSerializer expects for T. An
        /// empty element makes FirstChild null and the call throw.
        /// </summary>
        private static T GetObjectFromXml<T>(System.Xml.XmlNode toolspecific, string tag) where T : class
        {
            string tmpdoc = toolspecific[tag].FirstChild.OuterXml;
            var serializer = new System.Xml.Serialization.XmlSerializer(typeof(T));
            using (StringReader reader = new StringReader(tmpdoc))
            {
                return (T)serializer.Deserialize(reader);
            }
        }
        #endregion
    }
}
