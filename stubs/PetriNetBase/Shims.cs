// Stand-in for the host program's net model (the net editor): names the loaders use but the
// analysis does not need. Written from the analysis library's callers.
using System;
using System.Collections.Generic;
using System.Xml;
using PetriNetBase;

namespace PetriNetBase.CPN
{
    /// <summary>Coloured nets are not supported: every constructor throws.</summary>
    public class ColouredNetData
    {
        public ColouredNetData(PetriNet net, XmlNode declaration)
        {
            throw new NotSupportedException("Coloured nets (declaration) are not supported.");
        }
    }

    public class ColouredPlace : Place
    {
        public ColouredPlace(PetriNet net, XmlNode node) : base(net)
        {
            throw new NotSupportedException("Coloured places are not supported.");
        }
    }

    public class ColouredTransition : Transition
    {
        public ColouredTransition(PetriNet net, XmlNode node) : base(net)
        {
            throw new NotSupportedException("Coloured transitions are not supported.");
        }
    }

    public class ColouredEdge : Edge
    {
        public ColouredEdge(PetriNet net, XmlNode node, Dictionary<string, Node> nodes) : base(net)
        {
            throw new NotSupportedException("Coloured arcs are not supported.");
        }
    }
}

namespace PetriNetBase.PNException
{
    public class PetriNetException : Exception
    {
        public PetriNetException(string errorMessage) : base(errorMessage)
        {
            ErrorMessage = errorMessage;
        }

        public string ErrorMessage { get; }
    }
}

namespace PetriTool
{
    public static class FileHandlingHelper
    {
        /// <summary>Written as the version attribute of toolspecific elements.</summary>
        public static string ToolVersion
        {
            get { return "1.0"; }
        }
    }
}

namespace PetriDotNet.Common
{
    /// <summary>Only makes the namespace exist for the files that import it.</summary>
    public static class HostCommonMarker
    {
    }
}
