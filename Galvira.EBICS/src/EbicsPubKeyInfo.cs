/*
 * Holds a public RSA key as modulus and exponent bytes, with its security code and time stamp.
 * BuildXml and ParseXml map it to and from a Signature-, Authentication- or EncryptionPubKeyInfo
 * element, whose prefix follows from the code. Digest hashes the key, and Encrypt uses it for
 * PKCS#1 v1.5.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;

namespace Galvira.EBICS
{
	/// <summary>
	/// A public RSA key with its EBICS version and time stamp (Signature-, Authentication- or
	/// EncryptionPubKeyInfo).
	/// </summary>

	public class EbicsPubKeyInfo : EbicsElement
	{
		internal const string DSNAMESPACE = "http://www.w3.org/2000/09/xmldsig#";

		private EbicsSecurityCode m_nVersion;
		private byte[] m_vbModulus;
		private byte[] m_vbExponent;
		private DateTime m_tTimeStamp;

		public EbicsPubKeyInfo()
		{
		}

		internal EbicsPubKeyInfo(EbicsSecurityCode nVersion, RSAParameters aKey, DateTime tTimeStamp)
		{
			m_nVersion = nVersion;
			m_vbModulus = aKey.Modulus;
			m_vbExponent = aKey.Exponent;
			m_tTimeStamp = tTimeStamp;
		}

		public EbicsSecurityCode Version {
			get { return m_nVersion; }
		}

		public DateTime TimeStamp {
			get { return m_tTimeStamp; }
		}

		/// <summary>
		/// SHA-256 of "exponent modulus" in lowercase hex without leading zeros.
		/// </summary>
		public byte[] Digest {
			get {
				// BigInteger(1, ...) reads the bytes as an unsigned big-endian number, and
				// ToString(16) gives lowercase hex without leading zeros. Exponent bytes 01 00 01
				// become "10001", so the string is "10001 " followed by the modulus hex.
				string sKey = new BigInteger(1, m_vbExponent).ToString(16) + " " + new BigInteger(1, m_vbModulus).ToString(16);
				// This is SHA-256 of the ASCII bytes of that string, 32 bytes long.
				return new SHA256Managed().ComputeHash(Encoding.ASCII.GetBytes(sKey));
			}
		}

		/// <summary>
		/// RSA PKCS#1 v1.5 encryption, e.g. of a transaction key.
		/// </summary>
		public byte[] Encrypt(byte[] vbData)
		{
			Pkcs1Encoding aCipher = new Pkcs1Encoding(new RsaEngine());
			aCipher.Init(true, new RsaKeyParameters(false, new BigInteger(1, m_vbModulus), new BigInteger(1, m_vbExponent)));
			// Encrypts one block only. With a 2048-bit modulus of 256 bytes, PKCS#1 v1.5 padding
			// leaves room for at most 256 - 11 = 245 bytes of input.
			return aCipher.ProcessBlock(vbData, 0, vbData.Length);
		}

		public override XmlElement BuildXml(XmlDocument xmlDocument, EbicsVersion nVersion)
		{
			string sKind = _GetKind(m_nVersion);
			// A signature key is always written in the S001 namespace; the others use the
			// namespace of nVersion. For example, X002 yields AuthenticationPubKeyInfo with an
			// AuthenticationVersion child.
			string sEbicsNamespace = (sKind == "Signature") ? EbicsOrderSignature.S001NAMESPACE : EbicsVersionConverter.GetEbicsNamespace(nVersion);
			XmlElement xmlElement = xmlDocument.CreateElement(sKind + "PubKeyInfo", sEbicsNamespace);
			XmlElement xmlPubKeyValue = xmlDocument.CreateElement("PubKeyValue", sEbicsNamespace);
			XmlElement xmlRSAKeyValue = xmlDocument.CreateElement("ds", "RSAKeyValue", DSNAMESPACE);
			EbicsUtil.AppendElement(xmlRSAKeyValue, "ds:Modulus", DSNAMESPACE, Convert.ToBase64String(m_vbModulus));
			EbicsUtil.AppendElement(xmlRSAKeyValue, "ds:Exponent", DSNAMESPACE, Convert.ToBase64String(m_vbExponent));
			xmlPubKeyValue.AppendChild(xmlRSAKeyValue);
			// The time stamp is written in UTC form after the RSA key value, inside PubKeyValue.
			EbicsUtil.AppendElement(xmlPubKeyValue, "TimeStamp", sEbicsNamespace, XmlConvert.ToString(m_tTimeStamp, XmlDateTimeSerializationMode.Utc));
			xmlElement.AppendChild(xmlPubKeyValue);
			EbicsUtil.AppendElement(xmlElement, sKind + "Version", sEbicsNamespace, EbicsSecurity.CodeToString(m_nVersion));
			return xmlElement;
		}

		public override void ParseXml(XmlElement xmlElement, EbicsVersion nVersion)
		{
			// Only the suffix is checked; the kind of key follows from the rest of the local name.
			if (!xmlElement.LocalName.EndsWith("PubKeyInfo")) {
				throw new EbicsException("EbicsPubKeyInfo: Bad XML");
			}
			// The children are in the element's own namespace: S001 for a signature key.
			string sEbicsNamespace = xmlElement.NamespaceURI;
			XmlElement xmlPubKeyValue = xmlElement["PubKeyValue", sEbicsNamespace];
			XmlElement xmlRSAKeyValue = xmlPubKeyValue["RSAKeyValue", DSNAMESPACE];
			m_vbModulus = Convert.FromBase64String(EbicsUtil.GetElement(xmlRSAKeyValue, "Modulus", DSNAMESPACE));
			m_vbExponent = Convert.FromBase64String(EbicsUtil.GetElement(xmlRSAKeyValue, "Exponent", DSNAMESPACE));
			string sTimeStamp = EbicsUtil.GetElement(xmlPubKeyValue, "TimeStamp", sEbicsNamespace);
			// A missing TimeStamp gives DateTime.MinValue. RoundtripKind keeps the time zone kind
			// that the text states.
			m_tTimeStamp = (sTimeStamp != null) ? XmlConvert.ToDateTime(sTimeStamp, XmlDateTimeSerializationMode.RoundtripKind) : DateTime.MinValue;
			// The version element's name comes from the local name, so EncryptionPubKeyInfo leads
			// to EncryptionVersion. An unknown or missing code makes CodeFromString throw.
			m_nVersion = EbicsSecurity.CodeFromString(EbicsUtil.GetElement(xmlElement, xmlElement.LocalName.Replace("PubKeyInfo", "Version"), sEbicsNamespace));
		}

		/// <summary>
		/// Any code other than X001, X002, E001 or E002, Undefined included, counts as a signature
		/// key.
		/// </summary>
		private static string _GetKind(EbicsSecurityCode nVersion)
		{
			switch (nVersion) {
			case EbicsSecurityCode.X001:
			case EbicsSecurityCode.X002:
				return "Authentication";
			case EbicsSecurityCode.E001:
			case EbicsSecurityCode.E002:
				return "Encryption";
			default:
				return "Signature";
			}
		}
	}
}
