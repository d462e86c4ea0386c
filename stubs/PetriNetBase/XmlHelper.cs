// Stand-in for the host program's net model (the net editor): PNML reading and writing helpers.
// Written from the analysis library's callers.
using System;
using System.Drawing;
using System.Globalization;
using System.Xml;

namespace PetriNetBase
{
    public static class XmlHelper
    {
        /// <summary>Value of the tool attribute of the toolspecific elements read and written.</summary>
        public static string ToolName { get; set; }

        public static string ToolVersion { get; set; }

        /// <summary>
        /// The first toolspecific element whose tool is ToolName (any tool when ToolName is not set);
        /// failing that, the first one with an empty tool attribute. Null if there is none.
        /// </summary>
        public static XmlNode GetToolspecificNode(XmlNodeList nodes)
        {
            XmlNode untagged = null;
            foreach (XmlNode node in nodes)
            {
                if (node.NodeType != XmlNodeType.Element || node.LocalName != "toolspecific")
                {
                    continue;
                }

                string tool = node.Attributes["tool"]?.Value;
                if (string.IsNullOrEmpty(ToolName) || tool == ToolName)
                {
                    return node;
                }

                if (string.IsNullOrEmpty(tool) && untagged == null)
                {
                    untagged = node;
                }
            }

            return untagged;
        }

        /// <summary>The trimmed content of the text (or value) child, else of the node itself.</summary>
        public static string GetTextOrValue(XmlNode node)
        {
            XmlNode content = node["text"] ?? node["value"] ?? node;
            return content.InnerText.Trim();
        }

        public static Point GetPointFromNode(XmlNode node)
        {
            double x = double.Parse(node.Attributes["x"].Value, CultureInfo.InvariantCulture);
            double y = double.Parse(node.Attributes["y"].Value, CultureInfo.InvariantCulture);
            return new Point((int)Math.Round(x), (int)Math.Round(y));
        }

        internal static string GetChildText(XmlNode node, string child)
        {
            return node[child] == null ? null : GetTextOrValue(node[child]);
        }

        internal static string GetId(XmlNode node)
        {
            string id = node.Attributes?["id"]?.Value;
            if (string.IsNullOrEmpty(id))
            {
                throw new PNException.PetriNetException("The " + node.LocalName + " element has no id attribute.");
            }

            return id;
        }

        internal static void WriteText(XmlWriter writer, string element, string text)
        {
            writer.WriteStartElement(element);
            writer.WriteElementString("text", text ?? string.Empty);
            writer.WriteEndElement();
        }

        internal static void WriteToolspecificStart(XmlWriter writer)
        {
            writer.WriteStartElement("toolspecific");
            writer.WriteAttributeString("tool", ToolName ?? string.Empty);
            writer.WriteAttributeString("version", ToolVersion ?? string.Empty);
        }
    }
}
