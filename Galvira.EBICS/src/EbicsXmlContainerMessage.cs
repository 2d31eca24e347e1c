using System.Xml;

namespace Galvira.EBICS
{
	/// <summary>
	/// One XML message (its Document element) inside an EbicsXmlContainer.
	/// </summary>

	public class EbicsXmlContainerMessage
	{
		private XmlElement m_xmlDocument;
		internal string m_sHashValue;
		internal string m_sHashAlgorithm;

		internal EbicsXmlContainerMessage(XmlElement xmlDocument, string sHashValue, string sHashAlgorithm)
		{
			m_xmlDocument = xmlDocument;
			m_sHashValue = sHashValue;
			m_sHashAlgorithm = sHashAlgorithm;
		}

		public XmlElement Document {
			get { return m_xmlDocument; }
		}
	}
}
