/*
 * Holds one permitted order type from an HTD answer. ParseXml fills it from child elements in the
 * EBICS namespace of the given version.
 */
using System.Xml;

namespace Galvira.EBICS
{
	/// <summary>
	/// One order type the customer may send or fetch, from an HTD answer.
	/// </summary>

	public class EbicsAuthOrderInfo
	{
		private string m_sOrderType;
		private string m_sTransferType;
		private string m_sDescription;
		private int m_nNumSigRequired;

		public string OrderType {
			get { return m_sOrderType; }
		}

		public string TransferType {
			get { return m_sTransferType; }
		}

		public string Description {
			get { return m_sDescription; }
		}

		public int NumSigRequired {
			get { return m_nNumSigRequired; }
		}

		public void ParseXml(XmlElement xmlElement, EbicsVersion nVersion)
		{
			string sEbicsNamespace = EbicsVersionConverter.GetEbicsNamespace(nVersion);
			m_sOrderType = EbicsUtil.GetElement(xmlElement, "OrderType", sEbicsNamespace);
			m_sTransferType = EbicsUtil.GetElement(xmlElement, "TransferType", sEbicsNamespace);
			m_sDescription = EbicsUtil.GetElement(xmlElement, "Description", sEbicsNamespace);
			string sNumSigRequired = EbicsUtil.GetElement(xmlElement, "NumSigRequired", sEbicsNamespace);
			// A missing NumSigRequired becomes 0. Text that is not an integer makes
			// XmlConvert.ToInt32 throw a FormatException: "2" gives 2, but "two" throws.
			m_nNumSigRequired = (sNumSigRequired != null) ? XmlConvert.ToInt32(sNumSigRequired) : 0;
		}
	}
}
