// Stand-in for the bank's EBICS server, which can't be had here: a small HttpListener program on
// this machine that answers the requests that EbicsTransaction of Galvira.EBICS sends. It has its
// own XML and crypto code (BouncyCastle, System.Security) and does not use Galvira.EBICS.
//   mono EbicsBank.exe <folder> <prefix, e.g. http://127.0.0.1:18015/ebics/> <HostID>
// folder/bank.xml holds its X002 and E002 keys, made at the first start; folder/users/ the users'
// public keys from INI and HIA; folder/inbox/ the data of each upload whose signatures verified;
// folder/outbox/<OrderType>[.ext] is what a download of that type gets, moved to outbox/sent/
// after the receipt.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace EbicsBank
{
	/// <summary>
	/// Answers one request at a time. Main loads or creates the bank keys and then loops over
	/// HttpListener contexts. _Answer dispatches on the request's root element: INI and HIA store
	/// keys, HPB gets its own answer, and every other request goes to _Order. The answer being
	/// built lives in static fields, so _NewResponse must run before _Append, _Encrypt, _Segment
	/// and _Finish, which all write into g_xmlResponse; this works only because the loop handles
	/// one request at a time. Transactions live only in g_vTransactions, keyed by the hex
	/// TransactionID, and are lost when the process ends.
	/// </summary>
	class EbicsBank
	{
		const string DS = "http://www.w3.org/2000/09/xmldsig#";

		static string g_sFolder;
		static string g_sHostID;
		static XmlDocument g_xmlBank;

		// The request being answered
		static string g_sNamespace;
		static string g_sOrderType;
		static string g_sPhase;
		static XmlDocument g_xmlResponse;
		static XmlElement g_xmlStatic;
		static XmlElement g_xmlMutable;
		static XmlElement g_xmlBody;

		static void Main(string[] vsArgs)
		{
			g_sFolder = vsArgs[0];
			g_sHostID = vsArgs[2];
			Directory.CreateDirectory(Path.Combine(g_sFolder, "users"));
			Directory.CreateDirectory(Path.Combine(g_sFolder, "inbox"));
			Directory.CreateDirectory(Path.Combine(g_sFolder, "outbox", "sent"));
			string sBankFile = Path.Combine(g_sFolder, "bank.xml");
			if (!File.Exists(sBankFile)) {
				File.WriteAllText(sBankFile, "<bank TimeStamp='" + XmlConvert.ToString(DateTime.UtcNow, XmlDateTimeSerializationMode.Utc) + "'><X002>" + _NewKey() + "</X002><E002>" + _NewKey() + "</E002></bank>");
			}
			g_xmlBank = new XmlDocument();
			g_xmlBank.Load(sBankFile);

			HttpListener aListener = new HttpListener();
			aListener.Prefixes.Add(vsArgs[1]);
			aListener.Start();
			Console.WriteLine("EbicsBank " + g_sHostID + " at " + vsArgs[1]);
			while (true) {
				HttpListenerContext aContext = aListener.GetContext();
				try {
					XmlDocument xmlRequest = new XmlDocument();
					xmlRequest.PreserveWhitespace = true;
					xmlRequest.Load(aContext.Request.InputStream);
					byte[] vbResponse = Encoding.UTF8.GetBytes(_Answer(xmlRequest).OuterXml);
					aContext.Response.ContentType = "text/xml; charset=UTF-8";
					aContext.Response.OutputStream.Write(vbResponse, 0, vbResponse.Length);
				}
				catch (Exception ex) {
					// Any exception, such as an unknown TransactionID or a missing element, gives
					// a bare HTTP 500 with no body here, where an EBICS bank answers with an EBICS
					// return code.
					Console.WriteLine("error " + ex.Message);
					aContext.Response.StatusCode = 500;
				}
				aContext.Response.Close();
			}
		}

		static XmlDocument _Answer(XmlDocument xmlRequest)
		{
			XmlElement xmlRoot = xmlRequest.DocumentElement;
			g_sNamespace = xmlRoot.NamespaceURI;
			XmlElement xmlStatic = _Child(_Child(xmlRoot, "header"), "static");
			g_sOrderType = _Text(_Child(xmlStatic, "OrderDetails"), "OrderType");
			g_sPhase = "-";
			string sUserFile = Path.Combine(g_sFolder, "users", _Text(xmlStatic, "PartnerID") + "." + _Text(xmlStatic, "UserID") + ".xml");
			XmlDocument xmlUser = new XmlDocument();
			if (File.Exists(sUserFile)) xmlUser.Load(sUserFile);
			else xmlUser.AppendChild(xmlUser.CreateElement("user"));

			switch (xmlRoot.LocalName) {
			case "ebicsUnsecuredRequest":
				// INI, HIA: keep the user's public keys
				XmlDocument xmlData = _Xml(_Inflate(Convert.FromBase64String(_Text(_Child(_Child(xmlRoot, "body"), "DataTransfer"), "OrderData"))));
				foreach (XmlNode xmlKey in xmlData.DocumentElement.ChildNodes) {
					if (!xmlKey.LocalName.EndsWith("PubKeyInfo")) continue;
					XmlNode xmlOld = _UserKey(xmlUser, xmlKey.LocalName);
					if (xmlOld != null) xmlUser.DocumentElement.RemoveChild(xmlOld);
					xmlUser.DocumentElement.AppendChild(xmlUser.ImportNode(xmlKey, true));
				}
				// INI and HIA are stored and acknowledged at once, and the user may order as soon
				// as all three keys are present; an EBICS bank first releases the user after
				// checking the initialisation letters.
				xmlUser.Save(sUserFile);
				_NewResponse("ebicsKeyManagementResponse");
				return _Finish("000000", "000000");
			case "ebicsNoPubKeyDigestsRequest":
				// HPB: the bank's keys, encrypted for the user
				_NewResponse("ebicsKeyManagementResponse");
				string sCode = _CheckUser(xmlRequest, xmlUser);
				if (sCode != null) return _Finish(sCode, "000000");
				byte[] vbEncrypted = _Encrypt(xmlUser, Encoding.UTF8.GetBytes("<HPBResponseOrderData xmlns='" + g_sNamespace + "'>"
					+ _PubKeyInfo("Authentication", "X002") + _PubKeyInfo("Encryption", "E002") + "<HostID>" + g_sHostID + "</HostID></HPBResponseOrderData>"));
				_Append(_Child(g_xmlBody, "DataTransfer"), "OrderData", Convert.ToBase64String(vbEncrypted));
				return _Finish("000000", "000000");
			default:
				_NewResponse("ebicsResponse");
				return _Order(xmlRequest, xmlUser);
			}
		}

		/// <summary>
		/// One transaction of an order, from its initialisation to its last segment or receipt.
		/// </summary>
		class Transaction
		{
			public XmlDocument User;
			public string OrderType;
			public byte[] Key;
			public byte[] SignatureData;
			public MemoryStream Data = new MemoryStream();
			public byte[] Download;
			public string File;
		}

		static Dictionary<string, Transaction> g_vTransactions = new Dictionary<string, Transaction>();

		static XmlDocument _Order(XmlDocument xmlRequest, XmlDocument xmlUser)
		{
			XmlElement xmlRoot = xmlRequest.DocumentElement;
			XmlElement xmlStatic = _Child(_Child(xmlRoot, "header"), "static");
			XmlElement xmlMutable = _Child(_Child(xmlRoot, "header"), "mutable");
			XmlElement xmlDataTransfer = _Child(_Child(xmlRoot, "body"), "DataTransfer");
			g_sPhase = _Text(xmlMutable, "TransactionPhase");
			_Append(g_xmlMutable, "TransactionPhase", g_sPhase);
			Transaction aTransaction;
			string sTransactionID = _Text(xmlStatic, "TransactionID");
			if (sTransactionID == null) {
				// Nonce and Timestamp of the request are not checked here, while an EBICS bank
				// refuses a request whose nonce it has already seen.
				string sCode = _CheckUser(xmlRequest, xmlUser);
				if (sCode != null) return _Finish(sCode, "000000");
				foreach (string sKey in new string[] { "Authentication X002", "Encryption E002" }) {
					if (_Text(_Child(xmlStatic, "BankPubKeyDigests"), sKey.Split(' ')[0]) != Convert.ToBase64String(_Digest(DotNetUtilities.GetRsaPublicKey(_BankKey(sKey.Split(' ')[1])))))
						return _Finish("091008", "000000");
				}
				byte[] vbID = new byte[16];
				new SecureRandom().NextBytes(vbID);
				sTransactionID = BitConverter.ToString(vbID).Replace("-", "");
				aTransaction = new Transaction();
				aTransaction.User = xmlUser;
				aTransaction.OrderType = g_sOrderType;
				_Append(g_xmlStatic, "TransactionID", sTransactionID);
				if (xmlDataTransfer != null) {
					// Upload: the transaction key opens with the bank's encryption key
					Pkcs1Encoding aRSA = new Pkcs1Encoding(new RsaEngine());
					aRSA.Init(false, DotNetUtilities.GetRsaKeyPair(_BankKey("E002")).Private);
					byte[] vbKey = Convert.FromBase64String(_Text(xmlDataTransfer, "TransactionKey"));
					aTransaction.Key = aRSA.ProcessBlock(vbKey, 0, vbKey.Length);
					aTransaction.SignatureData = Convert.FromBase64String(_Text(xmlDataTransfer, "SignatureData"));
				}
				else {
					// Download: the first file of that order type in the outbox, encrypted for the user
					string[] vsFiles = Directory.GetFiles(Path.Combine(g_sFolder, "outbox"), g_sOrderType + "*");
					if (vsFiles.Length == 0) return _Finish("000000", "090005");
					Array.Sort(vsFiles);
					aTransaction.File = vsFiles[0];
					aTransaction.Download = _Encrypt(xmlUser, File.ReadAllBytes(aTransaction.File));
					_Append(g_xmlStatic, "NumSegments", ((aTransaction.Download.Length + SEGMENTSIZE - 1) / SEGMENTSIZE).ToString());
					_Segment(aTransaction, 1);
				}
				g_vTransactions[sTransactionID] = aTransaction;
				return _Finish("000000", "000000");
			}

			aTransaction = g_vTransactions[sTransactionID];
			g_sOrderType = aTransaction.OrderType;
			_Append(g_xmlStatic, "TransactionID", sTransactionID);
			if (!_Authentic(xmlRequest, _PublicKey(_UserKey(aTransaction.User, "AuthenticationPubKeyInfo")))) return _Finish("061001", "000000");
			if (g_sPhase == "Receipt") {
				// A negative receipt gets 000000 here and the file stays in the outbox, where an
				// EBICS bank answers 011001 EBICS_DOWNLOAD_POSTPROCESS_SKIPPED.
				if (_Text(xmlRoot, "ReceiptCode") != "0") return _Finish("000000", "000000");
				File.Move(aTransaction.File, Path.Combine(g_sFolder, "outbox", "sent", Path.GetFileName(aTransaction.File)));
				return _Finish("011000", "000000");
			}
			if (aTransaction.Download != null) {
				_Segment(aTransaction, int.Parse(_Text(xmlMutable, "SegmentNumber")));
				return _Finish("000000", "000000");
			}
			byte[] vbSegment = Convert.FromBase64String(_Text(xmlDataTransfer, "OrderData"));
			aTransaction.Data.Write(vbSegment, 0, vbSegment.Length);
			if (xmlMutable.GetElementsByTagName("SegmentNumber", g_sNamespace)[0].Attributes["lastSegment"].Value != "true") return _Finish("000000", "000000");
			byte[] vbData = _Inflate(_Cipher("E002", aTransaction.Key, false, aTransaction.Data.ToArray()));
			if (!_Verified(aTransaction.User, _Inflate(_Cipher("E002", aTransaction.Key, false, aTransaction.SignatureData)), vbData)) return _Finish("000000", "091301");
			string sInbox = Path.Combine(g_sFolder, "inbox");
			File.WriteAllBytes(Path.Combine(sInbox, g_sOrderType + "-" + (Directory.GetFiles(sInbox).Length + 1) + ".dat"), vbData);
			return _Finish("000000", "000000");
		}

		const int SEGMENTSIZE = 1024 * 1024;

		/// <summary>
		/// Segment n (from 1) of a download into the answer.
		/// </summary>
		static void _Segment(Transaction aTransaction, int n)
		{
			int nOffset = (n - 1) * SEGMENTSIZE;
			XmlElement xmlSegment = _Append(g_xmlMutable, "SegmentNumber", n.ToString());
			xmlSegment.SetAttribute("lastSegment", (nOffset + SEGMENTSIZE >= aTransaction.Download.Length) ? "true" : "false");
			XmlElement xmlDataTransfer = _Child(g_xmlBody, "DataTransfer");
			if (xmlDataTransfer == null) xmlDataTransfer = _Append(g_xmlBody, "DataTransfer", null);
			_Append(xmlDataTransfer, "OrderData", Convert.ToBase64String(aTransaction.Download, nOffset, Math.Min(SEGMENTSIZE, aTransaction.Download.Length - nOffset)));
		}

		/// <summary>
		/// Verify every order signature with the user's INI key: A004 ISO 9796-2 over the
		/// RIPEMD-160 of the data without CR, LF and Ctrl-Z, A005 PKCS#1 and A006 PSS with SHA-256.
		/// </summary>
		static bool _Verified(XmlDocument xmlUser, byte[] vbSignatureData, byte[] vbData)
		{
			XmlElement xmlKey = _UserKey(xmlUser, "SignaturePubKeyInfo");
			string sVersion = _Text(xmlKey, "SignatureVersion");
			XmlNodeList vxmlSignatures = _Xml(vbSignatureData).DocumentElement.ChildNodes;
			foreach (XmlElement xmlSignature in vxmlSignatures) {
				ISigner aSigner;
				byte[] vbSigned = vbData;
				if (sVersion == "A004") {
					aSigner = new Iso9796d2Signer(new RsaEngine(), new RipeMD160Digest(), true);
					vbSigned = new RIPEMD160Managed().ComputeHash(vbData.Where(b => b != 0x0A && b != 0x0D && b != 0x1A).ToArray());
				}
				else if (sVersion == "A006") aSigner = new PssSigner(new RsaEngine(), new Sha256Digest(), 32);
				else aSigner = new RsaDigestSigner(new Sha256Digest());
				aSigner.Init(false, _PublicKey(xmlKey));
				aSigner.BlockUpdate(vbSigned, 0, vbSigned.Length);
				if (_Text(xmlSignature, "SignatureVersion") != sVersion || !aSigner.VerifySignature(Convert.FromBase64String(_Text(xmlSignature, "SignatureValue")))) return false;
			}
			return vxmlSignatures.Count > 0;
		}

		/// <summary>
		/// 091002 for a user without all three keys, 061001 when the AuthSignature fails, else null.
		/// </summary>
		static string _CheckUser(XmlDocument xmlRequest, XmlDocument xmlUser)
		{
			foreach (string sKey in new string[] { "SignaturePubKeyInfo", "AuthenticationPubKeyInfo", "EncryptionPubKeyInfo" }) {
				if (_UserKey(xmlUser, sKey) == null) return "091002";
			}
			return _Authentic(xmlRequest, _PublicKey(_UserKey(xmlUser, "AuthenticationPubKeyInfo"))) ? null : "061001";
		}

		/// <summary>
		/// Check the AuthSignature: the digest of every element marked authenticate="true" and
		/// the signature of the canonical SignedInfo with the user's key.
		/// </summary>
		static bool _Authentic(XmlDocument xmlRequest, RsaKeyParameters aKey)
		{
			try {
				MemoryStream aAuthenticated = new MemoryStream();
				foreach (XmlElement xmlElement in xmlRequest.SelectNodes("//*[@authenticate='true']")) {
					_Canonicalize(xmlElement, aAuthenticated);
				}
				XmlElement xmlSignedInfo = (XmlElement) xmlRequest.GetElementsByTagName("SignedInfo", DS)[0];
				if (Convert.ToBase64String(new SHA256Managed().ComputeHash(aAuthenticated.ToArray())) != xmlSignedInfo.GetElementsByTagName("DigestValue", DS)[0].InnerText) return false;
				MemoryStream aSignedInfo = new MemoryStream();
				_Canonicalize(xmlSignedInfo, aSignedInfo);
				ISigner aSigner = new RsaDigestSigner(new Sha256Digest());
				aSigner.Init(false, aKey);
				aSigner.BlockUpdate(aSignedInfo.ToArray(), 0, (int) aSignedInfo.Length);
				return aSigner.VerifySignature(Convert.FromBase64String(xmlRequest.GetElementsByTagName("SignatureValue", DS)[0].InnerText));
			}
			catch (Exception) {
				return false;
			}
		}

		static void _Canonicalize(XmlElement xmlElement, Stream aTarget)
		{
			XmlDsigC14NTransform aTransform = new XmlDsigC14NTransform();
			aTransform.LoadInput(xmlElement.SelectNodes("descendant-or-self::node() | descendant-or-self::*/@* | descendant-or-self::*/namespace::*"));
			((Stream) aTransform.GetOutput(typeof(Stream))).CopyTo(aTarget);
		}

		/// <summary>
		/// Encrypt the data for the user's encryption key (E001 Triple DES, E002 AES); the answer's
		/// body gets a DataTransfer with the DataEncryptionInfo.
		/// </summary>
		static byte[] _Encrypt(XmlDocument xmlUser, byte[] vbData)
		{
			XmlElement xmlKey = _UserKey(xmlUser, "EncryptionPubKeyInfo");
			RsaKeyParameters aUserKey = _PublicKey(xmlKey);
			byte[] vbKey = new byte[16];
			new SecureRandom().NextBytes(vbKey);
			Pkcs1Encoding aRSA = new Pkcs1Encoding(new RsaEngine());
			aRSA.Init(true, aUserKey);
			XmlElement xmlInfo = _Append(_Append(g_xmlBody, "DataTransfer", null), "DataEncryptionInfo", null);
			xmlInfo.SetAttribute("authenticate", "true");
			XmlElement xmlDigest = _Append(xmlInfo, "EncryptionPubKeyDigest", Convert.ToBase64String(_Digest(aUserKey)));
			xmlDigest.SetAttribute("Version", _Text(xmlKey, "EncryptionVersion"));
			xmlDigest.SetAttribute("Algorithm", "http://www.w3.org/2001/04/xmlenc#sha256");
			_Append(xmlInfo, "TransactionKey", Convert.ToBase64String(aRSA.ProcessBlock(vbKey, 0, vbKey.Length)));
			return _Cipher(_Text(xmlKey, "EncryptionVersion"), vbKey, true, _Deflate(vbData));
		}

		static byte[] _Cipher(string sVersion, byte[] vbKey, bool fEncrypt, byte[] vbData)
		{
			SymmetricAlgorithm aCipher = (sVersion == "E001") ? (SymmetricAlgorithm) TripleDES.Create() : Aes.Create();
			aCipher.Key = vbKey;
			aCipher.IV = new byte[aCipher.BlockSize / 8];
			aCipher.Padding = PaddingMode.ISO10126;
			ICryptoTransform aTransform = fEncrypt ? aCipher.CreateEncryptor() : aCipher.CreateDecryptor();
			return aTransform.TransformFinalBlock(vbData, 0, vbData.Length);
		}

		static byte[] _Deflate(byte[] vbData)
		{
			MemoryStream aStream = new MemoryStream();
			aStream.Write(new byte[] { 0x78, 0x9C }, 0, 2);
			using (DeflateStream aDeflate = new DeflateStream(aStream, CompressionMode.Compress, true)) {
				aDeflate.Write(vbData, 0, vbData.Length);
			}
			uint nA = 1, nB = 0;
			foreach (byte b in vbData) {
				nA = (nA + b) % 65521;
				nB = (nB + nA) % 65521;
			}
			aStream.Write(new byte[] { (byte) (nB >> 8), (byte) nB, (byte) (nA >> 8), (byte) nA }, 0, 4);
			return aStream.ToArray();
		}

		static byte[] _Inflate(byte[] vbData)
		{
			MemoryStream aStream = new MemoryStream();
			using (DeflateStream aInflate = new DeflateStream(new MemoryStream(vbData, 2, vbData.Length - 6), CompressionMode.Decompress)) {
				aInflate.CopyTo(aStream);
			}
			return aStream.ToArray();
		}

		/// <summary>
		/// SHA-256 of "exponent modulus" in lowercase hex.
		/// </summary>
		static byte[] _Digest(RsaKeyParameters aKey)
		{
			return new SHA256Managed().ComputeHash(Encoding.ASCII.GetBytes(aKey.Exponent.ToString(16) + " " + aKey.Modulus.ToString(16)));
		}

		static RsaKeyParameters _PublicKey(XmlElement xmlPubKeyInfo)
		{
			return new RsaKeyParameters(false, _Number(xmlPubKeyInfo, "Modulus"), _Number(xmlPubKeyInfo, "Exponent"));
		}

		static BigInteger _Number(XmlElement xmlPubKeyInfo, string sName)
		{
			return new BigInteger(1, Convert.FromBase64String(xmlPubKeyInfo.GetElementsByTagName(sName, DS)[0].InnerText));
		}

		static RSA _BankKey(string sVersion)
		{
			RSA aRSA = RSA.Create();
			aRSA.FromXmlString(g_xmlBank.DocumentElement[sVersion].InnerXml);
			return aRSA;
		}

		static string _PubKeyInfo(string sKind, string sVersion)
		{
			RSAParameters aKey = _BankKey(sVersion).ExportParameters(false);
			return string.Format("<{0}PubKeyInfo><PubKeyValue><ds:RSAKeyValue xmlns:ds='{1}'><ds:Modulus>{2}</ds:Modulus><ds:Exponent>{3}</ds:Exponent></ds:RSAKeyValue><TimeStamp>{4}</TimeStamp></PubKeyValue><{0}Version>{5}</{0}Version></{0}PubKeyInfo>",
				sKind, DS, Convert.ToBase64String(aKey.Modulus), Convert.ToBase64String(aKey.Exponent), g_xmlBank.DocumentElement.GetAttribute("TimeStamp"), sVersion);
		}

		static string _NewKey()
		{
			RsaKeyPairGenerator aGenerator = new RsaKeyPairGenerator();
			aGenerator.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(65537), new SecureRandom(), 2048, 100));
			RSA aRSA = RSA.Create();
			aRSA.ImportParameters(DotNetUtilities.ToRSAParameters((RsaPrivateCrtKeyParameters) aGenerator.GenerateKeyPair().Private));
			return aRSA.ToXmlString(true);
		}

		static XmlElement _UserKey(XmlDocument xmlUser, string sName)
		{
			foreach (XmlNode xmlKey in xmlUser.DocumentElement.ChildNodes) {
				if (xmlKey.LocalName == sName) return (XmlElement) xmlKey;
			}
			return null;
		}

		static XmlDocument _Xml(byte[] vbData)
		{
			XmlDocument xmlDocument = new XmlDocument();
			xmlDocument.Load(new MemoryStream(vbData));
			return xmlDocument;
		}

		static XmlElement _Child(XmlElement xmlParent, string sName)
		{
			return (xmlParent != null) ? xmlParent[sName, g_sNamespace] : null;
		}

		/// <summary>
		/// Text of the first descendant of that name, or null.
		/// </summary>
		static string _Text(XmlElement xmlParent, string sName)
		{
			XmlNode xmlNode = (xmlParent != null) ? xmlParent.GetElementsByTagName(sName, xmlParent.NamespaceURI)[0] : null;
			return (xmlNode != null) ? xmlNode.InnerText : null;
		}

		static XmlElement _Append(XmlElement xmlParent, string sName, string sValue)
		{
			XmlElement xmlElement = g_xmlResponse.CreateElement(sName, g_sNamespace);
			if (sValue != null) xmlElement.InnerText = sValue;
			xmlParent.AppendChild(xmlElement);
			return xmlElement;
		}

		static void _NewResponse(string sRoot)
		{
			g_xmlResponse = new XmlDocument();
			XmlElement xmlRoot = g_xmlResponse.CreateElement(sRoot, g_sNamespace);
			xmlRoot.SetAttribute("Version", g_sNamespace.Substring(g_sNamespace.Length - 4));
			xmlRoot.SetAttribute("Revision", "1");
			g_xmlResponse.AppendChild(xmlRoot);
			XmlElement xmlHeader = _Append(xmlRoot, "header", null);
			// The header is marked for authentication, but no AuthSignature is ever added, unlike
			// an EBICS bank, which signs each ebicsResponse with its X002 key.
			xmlHeader.SetAttribute("authenticate", "true");
			g_xmlStatic = _Append(xmlHeader, "static", null);
			g_xmlMutable = _Append(xmlHeader, "mutable", null);
			g_xmlBody = _Append(xmlRoot, "body", null);
		}

		/// <summary>
		/// Add the return codes: technical in the header, business in the body.
		/// </summary>
		static XmlDocument _Finish(string sTechnical, string sBusiness)
		{
			_Append(g_xmlMutable, "ReturnCode", sTechnical);
			_Append(g_xmlMutable, "ReportText", _ReportText(sTechnical));
			_Append(g_xmlBody, "ReturnCode", sBusiness);
			Console.WriteLine(g_xmlResponse.DocumentElement.LocalName + " " + g_sOrderType + " " + g_sPhase + " " + sTechnical + " " + sBusiness);
			return g_xmlResponse;
		}

		static string _ReportText(string sCode)
		{
			switch (sCode) {
			case "000000": return "EBICS_OK";
			case "011000": return "EBICS_DOWNLOAD_POSTPROCESS_DONE";
			case "061001": return "EBICS_AUTHENTICATION_FAILED";
			case "090005": return "EBICS_NO_DOWNLOAD_DATA_AVAILABLE";
			case "091002": return "EBICS_INVALID_USER_OR_USER_STATE";
			case "091008": return "EBICS_BANK_PUBKEY_UPDATE_REQUIRED";
			default: return "EBICS_SIGNATURE_VERIFICATION_FAILED";
			}
		}
	}
}
