/*
 * Holds the customer's address from an HTD answer. ParseXml overwrites all six fields from child
 * elements, and Clear resets them.
 */
using System.Xml;

namespace Galvira.EBICS
{
	/// <summary>
	/// The customer's address from an HTD answer.
	/// </summary>

	public class EbicsAddressInfo
	{
		private string m_sName;
		private string m_sStreet;
		private string m_sPostCode;
		private string m_sCity;
		private string m_sRegion;
		private string m_sCountry;

		public string Name {
			get { return m_sName; }
		}

		public string Street {
			get { return m_sStreet; }
		}

		public string PostCode {
			get { return m_sPostCode; }
		}

		public string City {
			get { return m_sCity; }
		}

		public string Region {
			get { return m_sRegion; }
		}

		public string Country {
			get { return m_sCountry; }
		}

		public void Clear()
		{
			// After this, every getter returns null until ParseXml runs again.
			m_sName = m_sStreet = m_sPostCode = m_sCity = m_sRegion = m_sCountry = null;
		}

		/// <summary>
		/// All six values are read as child elements in the EBICS namespace chosen by nVersion.
		/// Whatever GetElement gives for an element is stored as it is.
		/// </summary>
		public void ParseXml(XmlElement xmlElement, EbicsVersion nVersion)
		{
			string sEbicsNamespace = EbicsVersionConverter.GetEbicsNamespace(nVersion);
			m_sName = EbicsUtil.GetElement(xmlElement, "Name", sEbicsNamespace);
			m_sStreet = EbicsUtil.GetElement(xmlElement, "Street", sEbicsNamespace);
			m_sPostCode = EbicsUtil.GetElement(xmlElement, "PostCode", sEbicsNamespace);
			m_sCity = EbicsUtil.GetElement(xmlElement, "City", sEbicsNamespace);
			m_sRegion = EbicsUtil.GetElement(xmlElement, "Region", sEbicsNamespace);
			m_sCountry = EbicsUtil.GetElement(xmlElement, "Country", sEbicsNamespace);
		}
	}
}
