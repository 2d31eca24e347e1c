/*
 * Builds and parses the StandardOrderParams element of an order's details, which holds an optional
 * DateRange and nothing else, in the namespace of the given EBICS version.
 */
using System.Xml;

namespace Galvira.EBICS
{
	public class EbicsStandardOrderParams : EbicsElement
	{
		private EbicsDateRange m_aDateRange;

		/// <summary>
		/// Null leaves the DateRange out.
		/// </summary>
		public EbicsDateRange DateRange {
			get { return m_aDateRange; }
			set { m_aDateRange = value; }
		}

		public override XmlElement BuildXml(XmlDocument xmlDocument, EbicsVersion nVersion)
		{
			XmlElement xmlElement = xmlDocument.CreateElement("StandardOrderParams", EbicsVersionConverter.GetEbicsNamespace(nVersion));
			if (m_aDateRange != null) {
				xmlElement.AppendChild(m_aDateRange.BuildXml(xmlDocument, nVersion));
			}
			return xmlElement;
		}

		public override void ParseXml(XmlElement xmlElement, EbicsVersion nVersion)
		{
			if (xmlElement.LocalName != "StandardOrderParams") {
				throw new EbicsException("EbicsStandardOrderParams: Bad XML");
			}
			// Cleared first so that parsing into an existing object without a DateRange child
			// leaves no range from an earlier parse.
			m_aDateRange = null;
			// The child is looked up in the version's EBICS namespace, so a DateRange in any other
			// namespace is not seen and the range stays null.
			XmlElement xmlDateRange = xmlElement["DateRange", EbicsVersionConverter.GetEbicsNamespace(nVersion)];
			if (xmlDateRange != null) {
				m_aDateRange = new EbicsDateRange();
				m_aDateRange.ParseXml(xmlDateRange, nVersion);
			}
		}
	}
}
