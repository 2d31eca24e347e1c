/*
 * Builds the INI upload order: a SignaturePubKeyOrderData document with the contact's signature
 * public key, PartnerID and UserID, serialized into OrderData by SetOrderData.
 */
using System.Xml;

namespace Galvira.EBICS
{
	/// <summary>
	/// Sends the user's signature key to the bank (SignaturePubKeyOrderData).
	/// </summary>

	public class EbicsOrderINI : EbicsOrder
	{
		public EbicsOrderINI(EbicsContact aContact, IEbicsSecurityMedium aSecurityMedium)
		{
			Upload = true;
			OrderType = "INI";
			OrderAttribute = "DZNNN";
			// The root and its ID elements use the S001 namespace, the same one
			// EbicsPubKeyInfo.BuildXml picks for a signature key.
			string sNamespace = EbicsOrderSignature.S001NAMESPACE;
			XmlDocument xmlDocument = new XmlDocument();
			XmlElement xmlOrderData = xmlDocument.CreateElement("SignaturePubKeyOrderData", sNamespace);
			xmlDocument.AppendChild(xmlOrderData);
			xmlOrderData.AppendChild(aContact.UserSignaturePubKey.BuildXml(xmlDocument, aContact.Version));
			EbicsUtil.AppendElement(xmlOrderData, "PartnerID", sNamespace, aContact.PartnerID);
			EbicsUtil.AppendElement(xmlOrderData, "UserID", sNamespace, aContact.UserID);
			SetOrderData(xmlDocument);
		}
	}
}
