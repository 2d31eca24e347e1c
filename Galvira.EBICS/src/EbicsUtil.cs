using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml;

namespace Galvira.EBICS
{
	public class EbicsUtil
	{
		private static TraceSwitch g_aTraceSwitch = new TraceSwitch("GalviraEBICS", "EBICS messages");

		/// <summary>
		/// At Verbose the transport writes every request and answer to System.Diagnostics.Trace.
		/// </summary>
		public static TraceSwitch TraceSwitch {
			get { return g_aTraceSwitch; }
		}

		public static string Trim(string s)
		{
			return (s != null) ? s.Trim() : null;
		}

		public static bool IsDigits(string s)
		{
			foreach (char c in s) {
				if (c < '0' || c > '9') return false;
			}
			return true;
		}

		public static XmlDocument StreamToXml(Stream aStream)
		{
			XmlDocument xmlDocument = new XmlDocument();
			xmlDocument.PreserveWhitespace = true;
			xmlDocument.Load(aStream);
			return xmlDocument;
		}

		/// <summary>
		/// Write the document as UTF-8 without byte order mark; the stream stays open.
		/// </summary>
		public static void XmlToStream(XmlDocument xmlDocument, Stream aStream)
		{
			XmlWriterSettings aSettings = new XmlWriterSettings();
			aSettings.Encoding = new UTF8Encoding(false);
			using (XmlWriter aWriter = XmlWriter.Create(aStream, aSettings)) {
				xmlDocument.Save(aWriter);
			}
		}

		/// <summary>
		/// Text of the first child element of that name, or null.
		/// </summary>
		public static string GetElement(XmlElement xmlElement, string sName, string sNamespace)
		{
			XmlElement xmlChild = xmlElement[sName, sNamespace];
			return (xmlChild != null) ? xmlChild.InnerText : null;
		}

		/// <summary>
		/// Append a child element with that text; a null value appends nothing.
		/// </summary>
		public static void AppendElement(XmlElement xmlElement, string sName, string sNamespace, string sValue)
		{
			if (sValue == null) return;
			XmlElement xmlChild = xmlElement.OwnerDocument.CreateElement(sName, sNamespace);
			xmlChild.InnerText = sValue;
			xmlElement.AppendChild(xmlChild);
		}

		/// <summary>
		/// The next sibling element if it has the same name and namespace, else null.
		/// </summary>
		public static XmlElement NextSibling(XmlElement xmlElement)
		{
			for (XmlNode xmlNode = xmlElement.NextSibling ; xmlNode != null ; xmlNode = xmlNode.NextSibling) {
				if (xmlNode.NodeType == XmlNodeType.Element) {
					if (xmlNode.LocalName == xmlElement.LocalName && xmlNode.NamespaceURI == xmlElement.NamespaceURI)
						return (XmlElement) xmlNode;
					return null;
				}
			}
			return null;
		}
	}
}
