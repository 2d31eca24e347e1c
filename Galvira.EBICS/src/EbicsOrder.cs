using System;
using System.Collections;
using System.IO;
using System.Xml;
using Galvira.Crypto;

namespace Galvira.EBICS
{
	/// <summary>
	/// One EBICS order: what is sent or fetched, and what the bank answered.
	/// </summary>

	public class EbicsOrder
	{
		private bool m_fUpload;
		private string m_sOrderType;
		private string m_sOrderAttribute;
		private EbicsElement m_aOrderParams;
		private EbicsDataBuffer m_aOrderData;
		private ArrayList m_vOrderSignatures = new ArrayList();
		private EbicsReturnCode m_aTechnicalReturnCode;
		private EbicsReturnCode m_aBusinessReturnCode;

		public bool Upload {
			get { return m_fUpload; }
			set { m_fUpload = value; }
		}

		public string OrderType {
			get { return m_sOrderType; }
			set { m_sOrderType = value; }
		}

		public string OrderAttribute {
			get { return m_sOrderAttribute; }
			set { m_sOrderAttribute = value; }
		}

		public EbicsElement OrderParams {
			get { return m_aOrderParams; }
			set { m_aOrderParams = value; }
		}

		/// <summary>
		/// What an upload sends, or what a download received.
		/// </summary>
		public EbicsDataBuffer OrderData {
			get { return m_aOrderData; }
			set { m_aOrderData = value; }
		}

		public ArrayList OrderSignatures {
			get { return m_vOrderSignatures; }
		}

		public EbicsReturnCode TechnicalReturnCode {
			get { return m_aTechnicalReturnCode; }
			internal set { m_aTechnicalReturnCode = value; }
		}

		public EbicsReturnCode BusinessReturnCode {
			get { return m_aBusinessReturnCode; }
			internal set { m_aBusinessReturnCode = value; }
		}

		/// <summary>
		/// True when the bank answered both codes below Warning.
		/// </summary>
		public bool Success {
			get {
				return m_aTechnicalReturnCode != null && m_aTechnicalReturnCode.ErrorClass < EbicsErrorClass.Warning
					&& m_aBusinessReturnCode != null && m_aBusinessReturnCode.ErrorClass < EbicsErrorClass.Warning;
			}
		}

		/// <summary>
		/// Set OrderData to the document as UTF-8.
		/// </summary>
		internal void SetOrderData(XmlDocument xmlDocument)
		{
			MemoryStream aStream = new MemoryStream();
			EbicsUtil.XmlToStream(xmlDocument, aStream);
			m_aOrderData = new EbicsDataBuffer(aStream.ToArray());
		}

		/// <summary>
		/// Sign OrderData with the contact's signature key on the medium.
		/// </summary>
		internal void Sign(EbicsContact aContact, IEbicsSecurityMedium aSecurityMedium)
		{
			EbicsSecurityCode nVersion = aContact.SignatureVersion;
			EbicsPrivKey aPrivKey = ((IEbicsSecurityMediumPrivKeys) aSecurityMedium).GetPrivKey(aContact, nVersion);
			if (aPrivKey == null) throw new EbicsException("Signature key not found.");
			// A004 hashes the data without CR, LF and Ctrl-Z with RIPEMD-160, A005 and A006 all of it with SHA-256.
			CryDigest aDigest = (nVersion == EbicsSecurityCode.A004) ? new EbicsDigestFilter(CryDigestAlgorithm.RIPEMD160) : CryDigestFactory.Create(CryDigestAlgorithm.SHA256);
			byte[] vbSignature = aPrivKey.Sign(m_aOrderData.ComputeDigest(aDigest).ToArray());
			m_vOrderSignatures.Add(new EbicsOrderSignature(nVersion, vbSignature, aContact.PartnerID, aContact.UserID));
		}
	}
}
