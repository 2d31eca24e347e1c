/*
 * Carries a partner ID, an order type and an order ID inside an element whose tag is given by the
 * caller, and writes or reads them as child elements. The setters enforce lengths, while ParseXml
 * assigns the fields directly from the XML, so parsed values are not length-checked.
 */
using System;
using System.Xml;

namespace Galvira.EBICS
{
	public class EbicsHVPickOrderParams : EbicsElement
	{
		private string m_sOrderParamsTag;
		private string m_sPartnerID;
		private string m_sOrderType;
		private string m_sOrderID;

		public EbicsHVPickOrderParams(string sOrderParamsTag)
		{
			if (sOrderParamsTag == null) throw new ArgumentNullException();
			if (sOrderParamsTag == string.Empty) throw new ArgumentException("OrderParamsTag");

			m_sOrderParamsTag = sOrderParamsTag;
		}

		public string OrderParamsTag {
			get { return m_sOrderParamsTag; }
		}

		public string PartnerID {
			get { return m_sPartnerID; }
			set {
				if (value != null) {
					// Null clears the partner ID; any other value must be non-empty and at most
					// EbicsContact.MAXPARTNERIDLENGTH characters.
					if (value == string.Empty || value.Length > EbicsContact.MAXPARTNERIDLENGTH) throw new ArgumentException("PartnerID");
				}
				m_sPartnerID = value;
			}
		}

		public string OrderType {
			get { return m_sOrderType; }
			set {
				if (value != null) {
					// A non-null order type must be exactly three characters and a non-null order
					// ID exactly four; null is allowed for both.
					if (value.Length != 3) throw new ArgumentException("OrderType");
				}
				m_sOrderType = value;
			}
		}

		public string OrderID {
			get { return m_sOrderID; }
			set {
				if (value != null) {
					if (value.Length != 4) throw new ArgumentException("OrderID");
				}
				m_sOrderID = value;
			}
		}

		public override XmlElement BuildXml(XmlDocument xmlDocument, EbicsVersion nVersion)
		{
			string sEbicsNamespace = EbicsVersionConverter.GetEbicsNamespace(nVersion);
			XmlElement xmlElement = xmlDocument.CreateElement(m_sOrderParamsTag, sEbicsNamespace);
			EbicsUtil.AppendElement(xmlElement, "PartnerID", sEbicsNamespace, m_sPartnerID);
			EbicsUtil.AppendElement(xmlElement, "OrderType", sEbicsNamespace, m_sOrderType);
			EbicsUtil.AppendElement(xmlElement, "OrderID", sEbicsNamespace, m_sOrderID);
			return xmlElement;
		}

		public override void ParseXml(XmlElement xmlElement, EbicsVersion nVersion)
		{
			// The tag is taken from the parsed element, so an object built for one tag can read an
			// element with another.
			m_sOrderParamsTag = xmlElement.LocalName;
			m_sPartnerID = null;
			m_sOrderType = null;
			m_sOrderID = null;

			string sEbicsNamespace = EbicsVersionConverter.GetEbicsNamespace(nVersion);
			m_sPartnerID = EbicsUtil.GetElement(xmlElement, "PartnerID", sEbicsNamespace);
			m_sOrderType = EbicsUtil.GetElement(xmlElement, "OrderType", sEbicsNamespace);
			m_sOrderID = EbicsUtil.GetElement(xmlElement, "OrderID", sEbicsNamespace);
		}
	}
}
