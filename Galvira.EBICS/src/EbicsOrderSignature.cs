/*
 * Holds one signature made by EbicsOrder.Sign: its security code, the raw signature bytes, and the
 * signer's PartnerID and UserID. It writes these out as an OrderSignatureData element in the S001
 * namespace.
 */
using System;
using System.Xml;

namespace Galvira.EBICS
{
	/// <summary>
	/// One signature of an order (OrderSignatureData in UserSignatureData).
	/// </summary>

	public class EbicsOrderSignature
	{
		internal const string S001NAMESPACE = "http://www.ebics.org/S001";

		private EbicsSecurityCode m_nVersion;
		private byte[] m_vbSignatureValue;
		private string m_sPartnerID;
		private string m_sUserID;

		/// <summary>
		/// Being internal, this constructor is only called inside the assembly. The signature array
		/// is kept as the reference passed in.
		/// </summary>
		internal EbicsOrderSignature(EbicsSecurityCode nVersion, byte[] vbSignatureValue, string sPartnerID, string sUserID)
		{
			m_nVersion = nVersion;
			m_vbSignatureValue = vbSignatureValue;
			m_sPartnerID = sPartnerID;
			m_sUserID = sUserID;
		}

		public EbicsSecurityCode Version {
			get { return m_nVersion; }
		}

		public byte[] SignatureValue {
			get { return m_vbSignatureValue; }
		}

		public string PartnerID {
			get { return m_sPartnerID; }
		}

		public string UserID {
			get { return m_sUserID; }
		}

		public XmlElement BuildXml(XmlDocument xmlDocument)
		{
			XmlElement xmlElement = xmlDocument.CreateElement("OrderSignatureData", S001NAMESPACE);
			// The version is written as its enum name, such as A005, and the signature bytes are
			// written as Base64.
			EbicsUtil.AppendElement(xmlElement, "SignatureVersion", S001NAMESPACE, EbicsSecurity.CodeToString(m_nVersion));
			EbicsUtil.AppendElement(xmlElement, "SignatureValue", S001NAMESPACE, Convert.ToBase64String(m_vbSignatureValue));
			EbicsUtil.AppendElement(xmlElement, "PartnerID", S001NAMESPACE, m_sPartnerID);
			EbicsUtil.AppendElement(xmlElement, "UserID", S001NAMESPACE, m_sUserID);
			return xmlElement;
		}
	}
}
