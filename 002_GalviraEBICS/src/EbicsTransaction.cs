using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using Galvira.Crypto;
using Galvira.EBICS.Win32;

namespace Galvira.EBICS
{
	/// <summary>
	/// One EBICS transaction: the requests of an order, the bank's answers and their return codes.
	/// </summary>

	public class EbicsTransaction
	{
		private const string DSNAMESPACE = "http://www.w3.org/2000/09/xmldsig#";
		private const string C14N = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315";

		private EbicsContact m_aContact;
		private EbicsOrder m_aOrder;
		private IEbicsSecurityMedium m_aSecurityMedium;
		private EbicsTransport m_aTransport = new EbicsTransport();
		private string m_sNamespace;

		// The request being built
		private XmlDocument m_xmlRequest;
		private XmlElement m_xmlStatic;
		private XmlElement m_xmlMutable;
		private XmlElement m_xmlBody;

		public EbicsTransaction(EbicsContact aContact, EbicsOrder aOrder, IEbicsSecurityMedium aSecurityMedium)
		{
			if (aContact == null || aOrder == null || aSecurityMedium == null) throw new ArgumentNullException();
			m_aContact = aContact;
			m_aOrder = aOrder;
			m_aSecurityMedium = aSecurityMedium;
			m_sNamespace = EbicsVersionConverter.GetEbicsNamespace(aContact.Version);
		}

		public EbicsTransport Transport {
			get { return m_aTransport; }
			set { m_aTransport = value; }
		}

		/// <summary>
		/// Run the transaction. It stops at the first answer whose technical code is not 000000 or
		/// whose business code is Error or worse; the codes are kept on the order.
		/// </summary>
		/// <returns>The worse class of the technical and the business return code.</returns>
		public EbicsErrorClass Execute()
		{
			switch (m_aOrder.OrderType) {
			case "INI":
			case "HIA":
				_NewRequest("ebicsUnsecuredRequest");
				_AppendOrderDetails(false);
				_Append(_Append(m_xmlBody, "DataTransfer", null), "OrderData", Convert.ToBase64String(_Compress(m_aOrder.OrderData)));
				_Exchange();
				break;
			case "HPB":
				_NewRequest("ebicsNoPubKeyDigestsRequest");
				_AppendOrderDetails(true);
				XmlElement xmlResponse = _Exchange();
				if (xmlResponse != null) {
					XmlElement xmlDataTransfer = xmlResponse["body", m_sNamespace]["DataTransfer", m_sNamespace];
					m_aOrder.OrderData = _Decrypt(xmlDataTransfer, Convert.FromBase64String(EbicsUtil.GetElement(xmlDataTransfer, "OrderData", m_sNamespace)));
				}
				break;
			default:
				throw new NotImplementedException("Upload and download orders");
			}
			EbicsErrorClass nTechnical = m_aOrder.TechnicalReturnCode.ErrorClass;
			EbicsErrorClass nBusiness = m_aOrder.BusinessReturnCode.ErrorClass;
			return (nTechnical > nBusiness) ? nTechnical : nBusiness;
		}

		/// <summary>
		/// Start a request: root, header with static (HostID) and mutable, body.
		/// </summary>
		private void _NewRequest(string sRoot)
		{
			m_xmlRequest = new XmlDocument();
			XmlElement xmlRoot = m_xmlRequest.CreateElement(sRoot, m_sNamespace);
			xmlRoot.SetAttribute("Version", EbicsVersionConverter.ToString(m_aContact.Version));
			xmlRoot.SetAttribute("Revision", "1");
			m_xmlRequest.AppendChild(xmlRoot);
			XmlElement xmlHeader = _Append(xmlRoot, "header", null);
			xmlHeader.SetAttribute("authenticate", "true");
			m_xmlStatic = _Append(xmlHeader, "static", null);
			_Append(m_xmlStatic, "HostID", m_aContact.HostID);
			m_xmlMutable = _Append(xmlHeader, "mutable", null);
			m_xmlBody = _Append(xmlRoot, "body", null);
		}

		/// <summary>
		/// The static header of an order's first request: [Nonce, Timestamp,] PartnerID, UserID,
		/// OrderDetails.
		/// </summary>
		private void _AppendOrderDetails(bool fNonce)
		{
			if (fNonce) {
				byte[] vbNonce = new byte[16];
				RandomNumberGenerator.Create().GetBytes(vbNonce);
				_Append(m_xmlStatic, "Nonce", CryUtil.HexFromByteArray(vbNonce, 0, vbNonce.Length));
				_Append(m_xmlStatic, "Timestamp", XmlConvert.ToString(DateTime.UtcNow, XmlDateTimeSerializationMode.Utc));
			}
			_Append(m_xmlStatic, "PartnerID", m_aContact.PartnerID);
			_Append(m_xmlStatic, "UserID", m_aContact.UserID);
			XmlElement xmlOrderDetails = _Append(m_xmlStatic, "OrderDetails", null);
			_Append(xmlOrderDetails, "OrderType", m_aOrder.OrderType);
			_Append(xmlOrderDetails, "OrderAttribute", m_aOrder.OrderAttribute);
			if (m_aOrder.OrderParams != null) {
				xmlOrderDetails.AppendChild(m_aOrder.OrderParams.BuildXml(m_xmlRequest, m_aContact.Version));
			}
			_Append(m_xmlStatic, "SecurityMedium", m_aContact.SecurityMedium);
		}

		/// <summary>
		/// Append an element in the EBICS namespace, or in XML-DSig's for a "ds:" name.
		/// </summary>
		private XmlElement _Append(XmlElement xmlParent, string sName, string sValue)
		{
			XmlElement xmlElement = m_xmlRequest.CreateElement(sName, sName.StartsWith("ds:") ? DSNAMESPACE : m_sNamespace);
			if (sValue != null) xmlElement.InnerText = sValue;
			xmlParent.AppendChild(xmlElement);
			return xmlElement;
		}

		/// <summary>
		/// Send the request, signed unless it is unsecured, and keep the answer's return codes on the
		/// order; a receipt answered 011000 keeps the earlier ones.
		/// </summary>
		/// <returns>The answer, or null when the transaction stops here.</returns>
		private XmlElement _Exchange()
		{
			if (m_xmlRequest.DocumentElement.LocalName != "ebicsUnsecuredRequest") _AuthSign();
			XmlElement xmlResponse = m_aTransport.Send(m_aContact, m_xmlRequest).DocumentElement;
			XmlElement xmlMutable = xmlResponse["header", m_sNamespace]["mutable", m_sNamespace];
			EbicsReturnCode aTechnical = new EbicsReturnCode(EbicsUtil.GetElement(xmlMutable, "ReturnCode", m_sNamespace), EbicsUtil.GetElement(xmlMutable, "ReportText", m_sNamespace));
			if (aTechnical.ReturnCode != "011000") {
				m_aOrder.TechnicalReturnCode = aTechnical;
				m_aOrder.BusinessReturnCode = new EbicsReturnCode(EbicsUtil.GetElement(xmlResponse["body", m_sNamespace], "ReturnCode", m_sNamespace), null);
			}
			if (aTechnical.ReturnCode != "000000" || m_aOrder.BusinessReturnCode.ErrorClass >= EbicsErrorClass.Error) return null;
			return xmlResponse;
		}

		/// <summary>
		/// Insert the AuthSignature: the SHA-256 of every element marked authenticate="true",
		/// canonicalized, signed with the user's authentication key.
		/// </summary>
		private void _AuthSign()
		{
			EbicsDataBuffer aAuthenticated = new EbicsDataBuffer();
			foreach (XmlElement xmlElement in m_xmlRequest.SelectNodes("//*[@authenticate='true']")) {
				_Canonicalize(xmlElement, aAuthenticated);
			}
			XmlElement xmlAuthSignature = m_xmlRequest.CreateElement("AuthSignature", m_sNamespace);
			m_xmlRequest.DocumentElement.InsertBefore(xmlAuthSignature, m_xmlBody);
			XmlElement xmlSignedInfo = _Append(xmlAuthSignature, "ds:SignedInfo", null);
			_Append(xmlSignedInfo, "ds:CanonicalizationMethod", null).SetAttribute("Algorithm", C14N);
			_Append(xmlSignedInfo, "ds:SignatureMethod", null).SetAttribute("Algorithm", "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256");
			XmlElement xmlReference = _Append(xmlSignedInfo, "ds:Reference", null);
			xmlReference.SetAttribute("URI", "#xpointer(//*[@authenticate='true'])");
			_Append(_Append(xmlReference, "ds:Transforms", null), "ds:Transform", null).SetAttribute("Algorithm", C14N);
			_Append(xmlReference, "ds:DigestMethod", null).SetAttribute("Algorithm", "http://www.w3.org/2001/04/xmlenc#sha256");
			_Append(xmlReference, "ds:DigestValue", _SHA256(aAuthenticated).ToBase64());
			EbicsDataBuffer aSignedInfo = new EbicsDataBuffer();
			_Canonicalize(xmlSignedInfo, aSignedInfo);
			byte[] vbSignature = _GetPrivKey(m_aContact.AuthenticationVersion).Sign(_SHA256(aSignedInfo).ToArray());
			_Append(xmlAuthSignature, "ds:SignatureValue", Convert.ToBase64String(vbSignature));
		}

		private static void _Canonicalize(XmlElement xmlElement, EbicsDataBuffer aTarget)
		{
			XmlDocument xmlDocument = new XmlDocument();
			xmlDocument.AppendChild(xmlDocument.ImportNode(xmlElement, true));
			XmlDsigC14NTransform aTransform = new XmlDsigC14NTransform();
			aTransform.LoadInput(xmlDocument);
			aTarget.AppendByteStream((Stream) aTransform.GetOutput(typeof(Stream)), 0);
		}

		private static EbicsDataBuffer _SHA256(EbicsDataBuffer aData)
		{
			return aData.ComputeDigest(CryDigestFactory.Create(CryDigestAlgorithm.SHA256));
		}

		private EbicsPrivKey _GetPrivKey(EbicsSecurityCode nCode)
		{
			EbicsPrivKey aPrivKey = ((IEbicsSecurityMediumPrivKeys) m_aSecurityMedium).GetPrivKey(m_aContact, nCode);
			if (aPrivKey == null) throw new EbicsException("Key " + EbicsSecurity.CodeToString(nCode) + " not found.");
			return aPrivKey;
		}

		/// <summary>
		/// The transaction cipher: E002 AES-128, E001 two-key Triple DES; CBC, zero IV, ISO 10126
		/// padding.
		/// </summary>
		private static SymmetricAlgorithm _Cipher(EbicsSecurityCode nVersion, byte[] vbKey)
		{
			SymmetricAlgorithm aCipher = (nVersion == EbicsSecurityCode.E001) ? (SymmetricAlgorithm) TripleDES.Create() : Aes.Create();
			aCipher.Key = vbKey;
			aCipher.IV = new byte[aCipher.BlockSize / 8];
			aCipher.Mode = CipherMode.CBC;
			aCipher.Padding = PaddingMode.ISO10126;
			return aCipher;
		}

		/// <summary>
		/// Decrypt received order data with the transaction key of its DataEncryptionInfo, which
		/// the user's encryption key opens, and decompress it.
		/// </summary>
		private EbicsDataBuffer _Decrypt(XmlElement xmlDataTransfer, byte[] vbOrderData)
		{
			string sTransactionKey = EbicsUtil.GetElement(xmlDataTransfer["DataEncryptionInfo", m_sNamespace], "TransactionKey", m_sNamespace);
			byte[] vbKey = _GetPrivKey(m_aContact.EncryptionVersion).Decrypt(Convert.FromBase64String(sTransactionKey));
			byte[] vbCompressed = _Cipher(m_aContact.EncryptionVersion, vbKey).CreateDecryptor().TransformFinalBlock(vbOrderData, 0, vbOrderData.Length);
			EbicsDataBuffer aData = new EbicsDataBuffer();
			using (DeflateStream aStream = new DeflateStream(new MemoryStream(vbCompressed, 2, vbCompressed.Length - 6), CompressionMode.Decompress)) {
				aData.AppendByteStream(aStream, 0);
			}
			return aData;
		}

		/// <summary>
		/// zlib: header 78 9C, raw deflate, Adler-32 big-endian.
		/// </summary>
		private static byte[] _Compress(EbicsDataBuffer aData)
		{
			MemoryStream aStream = new MemoryStream();
			aStream.WriteByte(0x78);
			aStream.WriteByte(0x9C);
			using (DeflateStream aDeflate = new DeflateStream(aStream, CompressionMode.Compress, true)) {
				aDeflate.Write(aData.Bytes, aData.Offset, aData.Length);
			}
			int nAdler32 = aData.ComputeAdler32();
			for (int nShift = 24 ; nShift >= 0 ; nShift -= 8) {
				aStream.WriteByte((byte) (nAdler32 >> nShift));
			}
			return aStream.ToArray();
		}
	}
}
