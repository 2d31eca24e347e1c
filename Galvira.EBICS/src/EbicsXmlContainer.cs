/*
 * Builds and parses a conxml container holding several XML messages. AddMessage parses each
 * message from a buffer and keeps its Document element with optional hash values. BuildXml wraps
 * each message in a Msg element named after the Document's namespace, and ParseXml reads those Msg
 * elements back. Messages are kept in the order they were added or parsed.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;

namespace Galvira.EBICS
{
	/// <summary>
	/// A conxml container: several XML messages (pain, camt, ...) in one order.
	/// </summary>

	public class EbicsXmlContainer : EbicsElement, IEnumerable
	{
		private const string DEFAULTNAMESPACE = "urn:conxml:xsd:container.nnn.002.02";
		private const string XSINAMESPACE = "http://www.w3.org/2001/XMLSchema-instance";

		private string m_sNamespace;
		private string m_sSchemaLocation;
		private ArrayList m_vMessages = new ArrayList();

		/// <summary>
		/// A null namespace takes the conxml default; a null schema location is left out.
		/// </summary>
		public EbicsXmlContainer(string sNamespace, string sSchemaLocation)
		{
			// Every container element and its hash children are created in this namespace.
			// ParseXml later replaces it with the parsed element's namespace.
			m_sNamespace = (sNamespace != null) ? sNamespace : DEFAULTNAMESPACE;
			m_sSchemaLocation = sSchemaLocation;
		}

		/// <summary>
		/// Add the XML message held in the buffer; null hash values are left out.
		/// </summary>
		public void AddMessage(EbicsDataBuffer aBuffer, string sHashValue, string sHashAlgorithm)
		{
			XmlDocument xmlDocument;
			// The whole buffer is parsed as one XML document, whitespace kept, and only its root
			// element is stored.
			using (Stream aStream = aBuffer.OpenRead()) {
				xmlDocument = EbicsUtil.StreamToXml(aStream);
			}
			m_vMessages.Add(new EbicsXmlContainerMessage(xmlDocument.DocumentElement, sHashValue, sHashAlgorithm));
		}

		public IEnumerator GetEnumerator()
		{
			return m_vMessages.GetEnumerator();
		}

		public override XmlElement BuildXml(XmlDocument xmlDocument, EbicsVersion nVersion)
		{
			XmlElement xmlElement = xmlDocument.CreateElement("conxml", m_sNamespace);
			if (m_sSchemaLocation != null) {
				XmlAttribute xmlSchemaLocation = xmlDocument.CreateAttribute("xsi", "schemaLocation", XSINAMESPACE);
				xmlSchemaLocation.Value = m_sSchemaLocation;
				xmlElement.Attributes.Append(xmlSchemaLocation);
			}
			// The creation time is local time with no zone offset or fractional seconds, e.g.
			// 2024-03-01T14:05:09.
			EbicsUtil.AppendElement(xmlElement, "CreDtTm", m_sNamespace, XmlConvert.ToString(DateTime.Now, "yyyy-MM-ddTHH:mm:ss"));
			foreach (EbicsXmlContainerMessage aMessage in m_vMessages) {
				// The message tag follows the Document's namespace: ...pain.001.001.03 gives MsgPain001.
				string sNamespace = aMessage.Document.NamespaceURI;
				// Takes the text after the last colon and splits it on dots. For
				// urn:iso:std:iso:20022:tech:xsd:camt.053.001.02 that gives camt and 053, so the
				// tag is MsgCamt053.
				string[] vsParts = sNamespace.Substring(sNamespace.LastIndexOf(':') + 1).Split('.');
				XmlElement xmlMessage = xmlDocument.CreateElement("Msg" + Char.ToUpperInvariant(vsParts[0][0]) + vsParts[0].Substring(1) + vsParts[1], m_sNamespace);
				// Hash values left null add no element, since AppendElement skips null values.
				EbicsUtil.AppendElement(xmlMessage, "HashValue", m_sNamespace, aMessage.m_sHashValue);
				EbicsUtil.AppendElement(xmlMessage, "HashAlgorithm", m_sNamespace, aMessage.m_sHashAlgorithm);
				// ImportNode deep-copies the message into the target document, so the stored
				// element stays unchanged and can be built again.
				xmlMessage.AppendChild(xmlDocument.ImportNode(aMessage.Document, true));
				xmlElement.AppendChild(xmlMessage);
			}
			return xmlElement;
		}

		public override void ParseXml(XmlElement xmlElement, EbicsVersion nVersion)
		{
			if (xmlElement.LocalName != "conxml") {
				throw new EbicsException("EbicsXmlContainer: Bad XML");
			}
			m_sNamespace = xmlElement.NamespaceURI;
			// Earlier messages are dropped, so a parse replaces the contents and does not add to
			// them.
			m_vMessages.Clear();
			foreach (XmlNode xmlNode in xmlElement.ChildNodes) {
				// Any child element whose local name begins with Msg counts as a message, whatever
				// its namespace.
				if (xmlNode.NodeType == XmlNodeType.Element && xmlNode.LocalName.StartsWith("Msg")) {
					XmlElement xmlMessage = (XmlElement) xmlNode;
					// The Document is matched by local name only, in any namespace. The hash
					// values are read in the container's namespace, and absent ones become null.
					m_vMessages.Add(new EbicsXmlContainerMessage(
						(XmlElement) xmlMessage.SelectSingleNode("*[local-name()='Document']"),
						EbicsUtil.GetElement(xmlMessage, "HashValue", m_sNamespace),
						EbicsUtil.GetElement(xmlMessage, "HashAlgorithm", m_sNamespace)));
				}
			}
		}
	}
}
