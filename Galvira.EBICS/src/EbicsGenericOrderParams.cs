/*
 * Wraps an EbicsParameters collection in a GenericOrderParams element. BuildXml lets the
 * collection append its children to a new element, and ParseXml checks the element name before the
 * collection extracts them. The collection is created once and exposed read-only.
 */
using System.Xml;

namespace Galvira.EBICS
{
	public class EbicsGenericOrderParams : EbicsElement
	{
		private EbicsParameters m_vParameters = new EbicsParameters();
		public EbicsParameters Parameters {
			get { return m_vParameters; }
		}

		public override XmlElement BuildXml(XmlDocument xmlDocument, EbicsVersion nVersion)
		{
			string sEbicsNamespace = EbicsVersionConverter.GetEbicsNamespace(nVersion);
			XmlElement xmlElement = xmlDocument.CreateElement("GenericOrderParams", sEbicsNamespace);
			m_vParameters.AppendXml(xmlElement, nVersion);
			return xmlElement;
		}

		public override void ParseXml(XmlElement xmlElement, EbicsVersion nVersion)
		{
			if (xmlElement.LocalName != "GenericOrderParams") {
				throw new EbicsException("EbicsGenericOrderParams: Bad XML");
			}
			m_vParameters.ExtractXml(xmlElement, nVersion);
		}
	}
}
