using System.IO;
using System.Xml;

namespace Galvira.EBICS
{
	/// <summary>
	/// Fetches the bank's authentication and encryption keys (HPBResponseOrderData).
	/// </summary>

	public class EbicsOrderHPB : EbicsOrder
	{
		public EbicsOrderHPB()
		{
			Upload = false;
			OrderType = "HPB";
			OrderAttribute = "DZHNN";
		}

		/// <summary>
		/// The bank's key from the answer; null before a successful answer.
		/// </summary>
		public EbicsPubKeyInfo AuthenticationPubKey {
			get { return _GetPubKey("AuthenticationPubKeyInfo"); }
		}

		public EbicsPubKeyInfo EncryptionPubKey {
			get { return _GetPubKey("EncryptionPubKeyInfo"); }
		}

		private EbicsPubKeyInfo _GetPubKey(string sName)
		{
			if (OrderData == null) return null;
			XmlDocument xmlDocument;
			using (Stream aStream = OrderData.OpenRead()) {
				xmlDocument = EbicsUtil.StreamToXml(aStream);
			}
			EbicsPubKeyInfo aPubKey = new EbicsPubKeyInfo();
			aPubKey.ParseXml(xmlDocument.DocumentElement[sName, xmlDocument.DocumentElement.NamespaceURI], EbicsVersion.H003);
			return aPubKey;
		}
	}
}
