/*
 * Holds one account read from an HTD answer element. ParseXml fills all six fields at once, and
 * the getters only return them.
 */
using System.Xml;

namespace Galvira.EBICS
{
	/// <summary>
	/// One account from an HTD answer.
	/// </summary>

	public class EbicsAccountInfo
	{
		private string m_sID;
		private string m_sCurrency;
		private string m_sDescription;
		private string m_sAccountNumber;
		private string m_sBankCode;
		private string m_sAccountHolder;

		public string ID {
			get { return m_sID; }
		}

		public string Currency {
			get { return m_sCurrency; }
		}

		public string Description {
			get { return m_sDescription; }
		}

		public string AccountNumber {
			get { return m_sAccountNumber; }
		}

		public string BankCode {
			get { return m_sBankCode; }
		}

		public string AccountHolder {
			get { return m_sAccountHolder; }
		}

		/// <summary>
		/// ID, Currency and Description come from attributes, which XmlElement.GetAttribute returns
		/// as an empty string when absent. The other three are child elements in the EBICS
		/// namespace of nVersion. Each call overwrites every field.
		/// </summary>
		public void ParseXml(XmlElement xmlElement, EbicsVersion nVersion)
		{
			string sEbicsNamespace = EbicsVersionConverter.GetEbicsNamespace(nVersion);
			m_sID = xmlElement.GetAttribute("ID");
			m_sCurrency = xmlElement.GetAttribute("Currency");
			m_sDescription = xmlElement.GetAttribute("Description");
			m_sAccountNumber = EbicsUtil.GetElement(xmlElement, "AccountNumber", sEbicsNamespace);
			m_sBankCode = EbicsUtil.GetElement(xmlElement, "BankCode", sEbicsNamespace);
			m_sAccountHolder = EbicsUtil.GetElement(xmlElement, "AccountHolder", sEbicsNamespace);
		}
	}
}
