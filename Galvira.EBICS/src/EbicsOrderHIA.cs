/*
 * Builds the HIA upload order. Its order data is an HIARequestOrderData document holding the
 * contact's authentication and encryption public keys, PartnerID and UserID, serialized into
 * OrderData by SetOrderData.
 */
using System.Xml;

namespace Galvira.EBICS
{
	/// <summary>
	/// Sends the user's authentication and encryption keys to the bank (HIARequestOrderData).
	/// </summary>

	public class EbicsOrderHIA : EbicsOrder
	{
		public EbicsOrderHIA(EbicsContact aContact, IEbicsSecurityMedium aSecurityMedium)
		{
			Upload = true;
			OrderType = "HIA";
			OrderAttribute = "DZNNN";
			string sNamespace = EbicsVersionConverter.GetEbicsNamespace(aContact.Version);
			XmlDocument xmlDocument = new XmlDocument();
			// The root takes the namespace of the contact's EBICS version. Its children appear in
			// the order of the AppendChild calls below.
			XmlElement xmlOrderData = xmlDocument.CreateElement("HIARequestOrderData", sNamespace);
			xmlDocument.AppendChild(xmlOrderData);
			xmlOrderData.AppendChild(aContact.UserAuthenticationPubKey.BuildXml(xmlDocument, aContact.Version));
			xmlOrderData.AppendChild(aContact.UserEncryptionPubKey.BuildXml(xmlDocument, aContact.Version));
			EbicsUtil.AppendElement(xmlOrderData, "PartnerID", sNamespace, aContact.PartnerID);
			EbicsUtil.AppendElement(xmlOrderData, "UserID", sNamespace, aContact.UserID);
			SetOrderData(xmlDocument);
		}
	}
}
