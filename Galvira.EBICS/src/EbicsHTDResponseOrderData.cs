/*
 * Reads an HTDResponseOrderData element into an address object and two lists, one of account infos
 * and one of order infos; the element can only be parsed, as BuildXml throws
 * NotSupportedException. The three containers are created once in the constructor and exposed
 * through getters, so callers read results from the same objects after every ParseXml.
 */
using System;
using System.Xml;

namespace Galvira.EBICS
{
	public class EbicsHTDResponseOrderData : EbicsElement
	{
		private EbicsAddressInfo m_aAddressInfo;
		private EbicsAccountInfos m_vAccountInfos;
		private EbicsAuthOrderInfos m_vAuthOrderInfos;

		/// <summary>
		/// Create a new object.
		/// </summary>

		public EbicsHTDResponseOrderData()
		{
			m_aAddressInfo = new EbicsAddressInfo();
			m_vAccountInfos = new EbicsAccountInfos();
			m_vAuthOrderInfos = new EbicsAuthOrderInfos();
		}

		public EbicsAddressInfo AddressInfo {
			get { return m_aAddressInfo; }
		}

		public EbicsAccountInfos AccountInfos {
			get { return m_vAccountInfos; }
		}

		public EbicsAuthOrderInfos OrderInfos {
			get { return m_vAuthOrderInfos; }
		}

		public override XmlElement BuildXml(XmlDocument xmlDocument, EbicsVersion nVersion)
		{
			throw new NotSupportedException();
		}

		public override void ParseXml(XmlElement xmlElement, EbicsVersion nVersion)
		{
			if (xmlElement.LocalName != "HTDResponseOrderData") {
				throw new EbicsException("EbicsHTDResponseOrderData: Bad XML");
			}

			// Clearing first makes a repeated parse replace earlier results rather than add to
			// them, and leaves all three empty when PartnerInfo is missing.
			m_aAddressInfo.Clear();
			m_vAccountInfos.Clear();
			m_vAuthOrderInfos.Clear();

			string sEbicsNamespace = EbicsVersionConverter.GetEbicsNamespace(nVersion);
			XmlElement xmlPartnerInfo = xmlElement["PartnerInfo", sEbicsNamespace];
			if (xmlPartnerInfo != null) {
				XmlElement xmlAddressInfo = xmlPartnerInfo["AddressInfo", sEbicsNamespace];
				if (xmlAddressInfo != null) {
					m_aAddressInfo.ParseXml(xmlAddressInfo, nVersion);
				}
				// Starts at the first AccountInfo child and follows EbicsUtil.NextSibling, parsing
				// each element reached into a new entry.
				for (XmlElement xmlAccountInfo = xmlPartnerInfo["AccountInfo", sEbicsNamespace] ; xmlAccountInfo != null ; xmlAccountInfo = EbicsUtil.NextSibling(xmlAccountInfo)) {
					EbicsAccountInfo aAccountInfo = new EbicsAccountInfo();
					aAccountInfo.ParseXml(xmlAccountInfo, nVersion);
					m_vAccountInfos.Add(aAccountInfo);
				}
				for (XmlElement xmlOrderInfo = xmlPartnerInfo["OrderInfo", sEbicsNamespace] ; xmlOrderInfo != null ; xmlOrderInfo = EbicsUtil.NextSibling(xmlOrderInfo)) {
					EbicsAuthOrderInfo aAuthOrderInfo = new EbicsAuthOrderInfo();
					aAuthOrderInfo.ParseXml(xmlOrderInfo, nVersion);
					m_vAuthOrderInfos.Add(aAuthOrderInfo);
				}
			}
		}
	}
}
