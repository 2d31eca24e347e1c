/*
 * Builds or parses an order-params element whose tag is chosen by the caller, holding an optional
 * space-separated OrderTypes list. ParseXml takes the tag from the parsed element, so the same
 * object can read any such element.
 */
using System;
using System.Xml;

namespace Galvira.EBICS
{
	public class EbicsHVListOrderParams : EbicsElement
	{
		private string m_sOrderParamsTag;
		private string[] m_vsOrderTypes;

		public EbicsHVListOrderParams(string sOrderParamsTag)
		{
			if (sOrderParamsTag == null) throw new ArgumentNullException();
			if (sOrderParamsTag == string.Empty) throw new ArgumentException("OrderParamsTag");

			m_sOrderParamsTag = sOrderParamsTag;
		}

		public string OrderParamsTag {
			get { return m_sOrderParamsTag; }
		}

		public override XmlElement BuildXml(XmlDocument xmlDocument, EbicsVersion nVersion)
		{
			string sEbicsNamespace = EbicsVersionConverter.GetEbicsNamespace(nVersion);
			XmlElement xmlElement = xmlDocument.CreateElement(m_sOrderParamsTag, sEbicsNamespace);
			// OrderTypes is written only when the array is set, with its entries joined by single
			// spaces.
			if (m_vsOrderTypes != null) {
				string sOrderTypes = String.Join(" ", m_vsOrderTypes);
				XmlElement xmlOrderTypes = xmlDocument.CreateElement("OrderTypes", sEbicsNamespace);
				xmlOrderTypes.InnerText = sOrderTypes;
				xmlElement.AppendChild(xmlOrderTypes);
			}
			return xmlElement;
		}

		public override void ParseXml(XmlElement xmlElement, EbicsVersion nVersion)
		{
			string sEbicsNamespace = EbicsVersionConverter.GetEbicsNamespace(nVersion);
			m_sOrderParamsTag = xmlElement.LocalName;
			m_vsOrderTypes = null;

			string sOrderTypes = EbicsUtil.GetElement(xmlElement, "OrderTypes", sEbicsNamespace);
			if (sOrderTypes != null) {
				// Split with no arguments breaks at any whitespace, so adjacent spaces yield empty
				// entries in the array.
				m_vsOrderTypes = sOrderTypes.Split();
			}
		}
	}
}
