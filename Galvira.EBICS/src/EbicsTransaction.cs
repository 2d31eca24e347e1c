/*
 * Runs one EBICS order against the bank. Execute picks the request shape by order type. Every
 * request is a fresh XmlDocument whose static header, mutable header and body the private helpers
 * fill through shared fields. _Exchange signs each request, sends it through the transport and
 * records the return codes on the order. Uploads compress and encrypt the data with a random
 * transaction key and send it in 1 MiB segments after the initialisation. Downloads gather the
 * segments, decrypt the data once the last segment arrives and then send a receipt. _NewRequest
 * must run before any _Append or _Exchange, because those act on the current document.
 */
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
		private const string C14N = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315";
		private const string SHA256 = "http://www.w3.org/2001/04/xmlenc#sha256";
		/// <summary>
		/// Segment size in bytes of the encrypted order data: 1024 * 1024 = 1,048,576.
		/// </summary>
		private const int SEGMENTSIZE = 1024 * 1024;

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
				// INI and HIA go out unsigned, with no nonce, timestamp or bank key digests. Their
				// order data is only zlib-compressed and Base64-encoded, not encrypted.
				_NewRequest("ebicsUnsecuredRequest");
				_AppendOrderDetails(false);
				_Append(_Append(m_xmlBody, "DataTransfer", null), "OrderData", Convert.ToBase64String(_Compress(m_aOrder.OrderData)));
				_Exchange();
				break;
			case "HPB":
				_NewRequest("ebicsNoPubKeyDigestsRequest");
				_AppendOrderDetails(true);
				// HPB is signed but carries no bank key digests. Its answer, if it passes
				// _Exchange, holds encrypted order data that is decrypted into OrderData.
				XmlElement xmlResponse = _Exchange();
				if (xmlResponse != null) {
					XmlElement xmlDataTransfer = xmlResponse["body", m_sNamespace]["DataTransfer", m_sNamespace];
					m_aOrder.OrderData = _Decrypt(xmlDataTransfer, Convert.FromBase64String(EbicsUtil.GetElement(xmlDataTransfer, "OrderData", m_sNamespace)));
				}
				break;
			default:
				_NewRequest("ebicsRequest");
				_AppendOrderDetails(true);
				XmlElement xmlDigests = m_xmlRequest.CreateElement("BankPubKeyDigests", m_sNamespace);
				// At this point the last child of static is SecurityMedium, appended last by
				// _AppendOrderDetails, so the digests land between OrderDetails and
				// SecurityMedium.
				m_xmlStatic.InsertBefore(xmlDigests, m_xmlStatic.LastChild);
				_AppendDigest(xmlDigests, "Authentication", m_aContact.BankAuthenticationPubKey);
				_AppendDigest(xmlDigests, "Encryption", m_aContact.BankEncryptionPubKey);
				_Append(m_xmlMutable, "TransactionPhase", "Initialisation");
				if (m_aOrder.Upload) _Upload();
				else _Download();
				break;
			}
			// Both codes are read from the order, so they are the ones _Exchange recorded last,
			// including from the answer that stopped the run.
			EbicsErrorClass nTechnical = m_aOrder.TechnicalReturnCode.ErrorClass;
			EbicsErrorClass nBusiness = m_aOrder.BusinessReturnCode.ErrorClass;
			return (nTechnical > nBusiness) ? nTechnical : nBusiness;
		}

		/// <summary>
		/// Send the order data, encrypted for the bank, with its signatures; the segments follow
		/// the initialisation.
		/// </summary>
		private void _Upload()
		{
			// A new 16-byte transaction key is drawn for each upload. That is an AES-128 key, or a
			// two-key Triple DES key for E001.
			byte[] vbKey = new byte[16];
			RandomNumberGenerator.Create().GetBytes(vbKey);
			SymmetricAlgorithm aCipher = _Cipher(m_aContact.BankEncryptionPubKey.Version, vbKey);
			byte[] vbData = _Encrypt(aCipher, m_aOrder.OrderData);
			// Rounds up to whole segments, with at least one. For example, 2,500,000 encrypted
			// bytes give (2,500,000 + 1,048,575) / 1,048,576 = 3 segments, the last holding
			// 2,500,000 − 2 × 1,048,576 = 402,848 bytes.
			int nSegments = Math.Max(1, (vbData.Length + SEGMENTSIZE - 1) / SEGMENTSIZE);
			// NumSegments is appended after SecurityMedium in the initialisation's static header,
			// so it has to come after _AppendOrderDetails.
			_Append(m_xmlStatic, "NumSegments", XmlConvert.ToString(nSegments));
			XmlElement xmlDataTransfer = _Append(m_xmlBody, "DataTransfer", null);
			XmlElement xmlEncryptionInfo = _Append(xmlDataTransfer, "DataEncryptionInfo", null);
			xmlEncryptionInfo.SetAttribute("authenticate", "true");
			_AppendDigest(xmlEncryptionInfo, "EncryptionPubKeyDigest", m_aContact.BankEncryptionPubKey);
			// The transaction key travels encrypted with the bank's encryption public key, so only
			// the bank can open the data and signatures.
			_Append(xmlEncryptionInfo, "TransactionKey", Convert.ToBase64String(m_aContact.BankEncryptionPubKey.Encrypt(vbKey)));
			XmlDocument xmlSignatures = new XmlDocument();
			xmlSignatures.AppendChild(xmlSignatures.CreateElement("UserSignatureData", EbicsOrderSignature.S001NAMESPACE));
			foreach (EbicsOrderSignature aSignature in m_aOrder.OrderSignatures) {
				xmlSignatures.DocumentElement.AppendChild(aSignature.BuildXml(xmlSignatures));
			}
			MemoryStream aStream = new MemoryStream();
			EbicsUtil.XmlToStream(xmlSignatures, aStream);
			// The signatures are serialized as a UserSignatureData document, then compressed and
			// encrypted with the same cipher and key as the order data.
			_Append(xmlDataTransfer, "SignatureData", Convert.ToBase64String(_Encrypt(aCipher, new EbicsDataBuffer(aStream.ToArray())))).SetAttribute("authenticate", "true");

			XmlElement xmlResponse = _Exchange();
			// The initialisation carries no order data. Segment i + 1 goes out on the answer to
			// the previous request, and any answer that fails the checks in _Exchange ends the
			// loop.
			for (int i = 0 ; i < nSegments && xmlResponse != null ; i++) {
				_NewTransfer(xmlResponse, "Transfer");
				_Append(m_xmlMutable, "SegmentNumber", XmlConvert.ToString(i + 1)).SetAttribute("lastSegment", (i == nSegments - 1) ? "true" : "false");
				_Append(_Append(m_xmlBody, "DataTransfer", null), "OrderData", Convert.ToBase64String(vbData, i * SEGMENTSIZE, Math.Min(SEGMENTSIZE, vbData.Length - i * SEGMENTSIZE)));
				xmlResponse = _Exchange();
			}
		}

		/// <summary>
		/// Fetch every segment, the first with the initialisation's answer, decrypt the data into
		/// OrderData and send the receipt.
		/// </summary>
		private void _Download()
		{
			XmlElement xmlResponse = _Exchange();
			if (xmlResponse == null) return;
			XmlElement xmlDataTransfer = xmlResponse["body", m_sNamespace]["DataTransfer", m_sNamespace];
			// The segment count comes from the initialisation's answer only. Later answers are not
			// asked for it.
			int nSegments = XmlConvert.ToInt32(EbicsUtil.GetElement(xmlResponse["header", m_sNamespace]["static", m_sNamespace], "NumSegments", m_sNamespace));
			EbicsDataBuffer aData = new EbicsDataBuffer();
			// Here i counts the segments already received: the initialisation's answer brings
			// segment 1, and each later request asks for i + 1.
			for (int i = 1 ; xmlResponse != null ; i++) {
				aData.AppendByteArray(Convert.FromBase64String(EbicsUtil.GetElement(xmlResponse["body", m_sNamespace]["DataTransfer", m_sNamespace], "OrderData", m_sNamespace)));
				if (i == nSegments) {
					// The DataEncryptionInfo with the transaction key is taken from the
					// initialisation's answer, captured before the loop, while the data joins all
					// segments in order.
					m_aOrder.OrderData = _Decrypt(xmlDataTransfer, aData.ToArray());
					_NewTransfer(xmlResponse, "Receipt");
					XmlElement xmlReceipt = _Append(m_xmlBody, "TransferReceipt", null);
					xmlReceipt.SetAttribute("authenticate", "true");
					_Append(xmlReceipt, "ReceiptCode", "0");
					_Exchange();
					return;
				}
				_NewTransfer(xmlResponse, "Transfer");
				// With nSegments = 3, the request after segment 1 asks for 2 with lastSegment
				// false, the one after segment 2 asks for 3 with lastSegment true, and at i = 3
				// the data is decrypted.
				_Append(m_xmlMutable, "SegmentNumber", XmlConvert.ToString(i + 1)).SetAttribute("lastSegment", (i + 1 == nSegments) ? "true" : "false");
				xmlResponse = _Exchange();
			}
		}

		/// <summary>
		/// Start a request of a later phase of the transaction that xmlResponse answered.
		/// </summary>
		private void _NewTransfer(XmlElement xmlResponse, string sPhase)
		{
			// The TransactionID from the answer's static header ties every later request to the
			// transaction the initialisation opened.
			string sTransactionID = xmlResponse["header", m_sNamespace]["static", m_sNamespace]["TransactionID", m_sNamespace].InnerText;
			_NewRequest("ebicsRequest");
			_Append(m_xmlStatic, "TransactionID", sTransactionID);
			_Append(m_xmlMutable, "TransactionPhase", sPhase);
		}

		/// <summary>
		/// Start a request: root, header with static (HostID) and mutable, body.
		/// </summary>
		private void _NewRequest(string sRoot)
		{
			// Each call drops the previous document and repoints m_xmlStatic, m_xmlMutable and
			// m_xmlBody, so nothing from an earlier request carries over.
			m_xmlRequest = new XmlDocument();
			XmlElement xmlRoot = m_xmlRequest.CreateElement(sRoot, m_sNamespace);
			xmlRoot.SetAttribute("Version", EbicsVersionConverter.ToString(m_aContact.Version));
			xmlRoot.SetAttribute("Revision", "1");
			m_xmlRequest.AppendChild(xmlRoot);
			XmlElement xmlHeader = _Append(xmlRoot, "header", null);
			// Only the header, plus any body elements marked the same way, is covered by the
			// authentication signature in _AuthSign.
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
			// The nonce of 16 random bytes and the UTC timestamp are sent in every first request
			// except INI and HIA.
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
			// A name such as "ds:SignedInfo" is parsed as prefix ds plus local name, and is placed
			// in the XML-DSig namespace. Every other name goes into the EBICS namespace.
			XmlElement xmlElement = m_xmlRequest.CreateElement(sName, sName.StartsWith("ds:") ? EbicsPubKeyInfo.DSNAMESPACE : m_sNamespace);
			// A null value leaves the element empty, so it can take children.
			if (sValue != null) xmlElement.InnerText = sValue;
			xmlParent.AppendChild(xmlElement);
			return xmlElement;
		}

		private void _AppendDigest(XmlElement xmlParent, string sName, EbicsPubKeyInfo aPubKey)
		{
			// The element's text is the Base64 of the key's digest, and it is marked with the key
			// version and the SHA-256 algorithm URI.
			XmlElement xmlDigest = _Append(xmlParent, sName, Convert.ToBase64String(aPubKey.Digest));
			xmlDigest.SetAttribute("Version", EbicsSecurity.CodeToString(aPubKey.Version));
			xmlDigest.SetAttribute("Algorithm", SHA256);
		}

		/// <summary>
		/// Send the request, signed unless it is unsecured, and keep the answer's return codes on the
		/// order; a receipt answered 011000 keeps the earlier ones.
		/// </summary>
		/// <returns>The answer, or null when the transaction stops here.</returns>
		private XmlElement _Exchange()
		{
			// Signing happens just before sending, so every authenticate="true" element already
			// appended is covered.
			if (m_xmlRequest.DocumentElement.LocalName != "ebicsUnsecuredRequest") _AuthSign();
			XmlElement xmlResponse = m_aTransport.Send(m_aContact, m_xmlRequest).DocumentElement;
			XmlElement xmlMutable = xmlResponse["header", m_sNamespace]["mutable", m_sNamespace];
			EbicsReturnCode aTechnical = new EbicsReturnCode(EbicsUtil.GetElement(xmlMutable, "ReturnCode", m_sNamespace), EbicsUtil.GetElement(xmlMutable, "ReportText", m_sNamespace));
			// Any code other than 011000 replaces both codes on the order. The business code is
			// read from the body's ReturnCode.
			if (aTechnical.ReturnCode != "011000") {
				m_aOrder.TechnicalReturnCode = aTechnical;
				m_aOrder.BusinessReturnCode = new EbicsReturnCode(EbicsUtil.GetElement(xmlResponse["body", m_sNamespace], "ReturnCode", m_sNamespace), null);
			}
			// Because 011000 is not 000000, such an answer also ends the transaction and null is
			// returned.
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
			// The digest covers every marked element in document order. It is computed before
			// AuthSignature is inserted, so the signature itself is not digested.
			foreach (XmlElement xmlElement in m_xmlRequest.SelectNodes("//*[@authenticate='true']")) {
				_Canonicalize(xmlElement, aAuthenticated);
			}
			XmlElement xmlAuthSignature = m_xmlRequest.CreateElement("AuthSignature", m_sNamespace);
			// AuthSignature goes between header and body.
			m_xmlRequest.DocumentElement.InsertBefore(xmlAuthSignature, m_xmlBody);
			XmlElement xmlSignedInfo = _Append(xmlAuthSignature, "ds:SignedInfo", null);
			_Append(xmlSignedInfo, "ds:CanonicalizationMethod", null).SetAttribute("Algorithm", C14N);
			_Append(xmlSignedInfo, "ds:SignatureMethod", null).SetAttribute("Algorithm", "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256");
			XmlElement xmlReference = _Append(xmlSignedInfo, "ds:Reference", null);
			xmlReference.SetAttribute("URI", "#xpointer(//*[@authenticate='true'])");
			_Append(_Append(xmlReference, "ds:Transforms", null), "ds:Transform", null).SetAttribute("Algorithm", C14N);
			_Append(xmlReference, "ds:DigestMethod", null).SetAttribute("Algorithm", SHA256);
			_Append(xmlReference, "ds:DigestValue", _SHA256(aAuthenticated).ToBase64());
			EbicsDataBuffer aSignedInfo = new EbicsDataBuffer();
			// SignedInfo is canonicalized only after it sits in the document, so its in-scope
			// namespaces are included. The SHA-256 of that output is what the authentication key
			// signs.
			_Canonicalize(xmlSignedInfo, aSignedInfo);
			byte[] vbSignature = _GetPrivKey(m_aContact.AuthenticationVersion).Sign(_SHA256(aSignedInfo).ToArray());
			_Append(xmlAuthSignature, "ds:SignatureValue", Convert.ToBase64String(vbSignature));
		}

		/// <summary>
		/// Inclusive C14N of the element's subtree where it stands, with the namespaces in scope.
		/// </summary>
		private static void _Canonicalize(XmlElement xmlElement, EbicsDataBuffer aTarget)
		{
			XmlDsigC14NTransform aTransform = new XmlDsigC14NTransform();
			// The node set holds the subtree, its attributes and the namespace nodes in scope.
			// Inclusive C14N then writes the ancestors' namespace declarations too, as when the
			// element is canonicalized in place.
			aTransform.LoadInput(xmlElement.SelectNodes("descendant-or-self::node() | descendant-or-self::*/@* | descendant-or-self::*/namespace::*"));
			aTarget.AppendByteStream((Stream) aTransform.GetOutput(typeof(Stream)), 0);
		}

		private static EbicsDataBuffer _SHA256(EbicsDataBuffer aData)
		{
			return aData.ComputeDigest(CryDigestFactory.Create(CryDigestAlgorithm.SHA256));
		}

		private EbicsPrivKey _GetPrivKey(EbicsSecurityCode nCode)
		{
			// The medium must also implement IEbicsSecurityMediumPrivKeys, or the cast throws. A
			// missing key ends in an EbicsException.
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
			// Any version other than E001 gets AES.
			SymmetricAlgorithm aCipher = (nVersion == EbicsSecurityCode.E001) ? (SymmetricAlgorithm) TripleDES.Create() : Aes.Create();
			aCipher.Key = vbKey;
			// The zero IV is one block long: 16 bytes for AES, 8 for Triple DES.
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
			// The user's encryption key opens the Base64 transaction key, and the same encryption
			// version picks the cipher.
			byte[] vbKey = _GetPrivKey(m_aContact.EncryptionVersion).Decrypt(Convert.FromBase64String(sTransactionKey));
			byte[] vbCompressed = _Cipher(m_aContact.EncryptionVersion, vbKey).CreateDecryptor().TransformFinalBlock(vbOrderData, 0, vbOrderData.Length);
			EbicsDataBuffer aData = new EbicsDataBuffer();
			// Skips the two-byte zlib header and stops before the four-byte Adler-32 trailer, so
			// DeflateStream reads raw deflate. For example, 100 decrypted bytes feed bytes 2
			// through 95 to the decompressor.
			using (DeflateStream aStream = new DeflateStream(new MemoryStream(vbCompressed, 2, vbCompressed.Length - 6), CompressionMode.Decompress)) {
				aData.AppendByteStream(aStream, 0);
			}
			return aData;
		}

		private static byte[] _Encrypt(SymmetricAlgorithm aCipher, EbicsDataBuffer aData)
		{
			// Data is compressed before it is encrypted, and _Decrypt undoes the steps in reverse.
			byte[] vbCompressed = _Compress(aData);
			return aCipher.CreateEncryptor().TransformFinalBlock(vbCompressed, 0, vbCompressed.Length);
		}

		/// <summary>
		/// zlib: header 78 9C, raw deflate, Adler-32 big-endian.
		/// </summary>
		private static byte[] _Compress(EbicsDataBuffer aData)
		{
			MemoryStream aStream = new MemoryStream();
			aStream.WriteByte(0x78);
			aStream.WriteByte(0x9C);
			// leaveOpen is true so aStream can still take the trailer after the deflater is
			// disposed and flushed.
			using (DeflateStream aDeflate = new DeflateStream(aStream, CompressionMode.Compress, true)) {
				aDeflate.Write(aData.Bytes, aData.Offset, aData.Length);
			}
			// The checksum is over the uncompressed data. The shifts 24, 16, 8 and 0 write it high
			// byte first, e.g. 0x12345678 as 12 34 56 78.
			int nAdler32 = aData.ComputeAdler32();
			for (int nShift = 24 ; nShift >= 0 ; nShift -= 8) {
				aStream.WriteByte((byte) (nAdler32 >> nShift));
			}
			return aStream.ToArray();
		}
	}
}
