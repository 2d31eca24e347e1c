/*
 * Keeps a contact's private keys in a password-protected XML key store, loaded and saved whole
 * through OnLoad and OnSave. Create or Select loads the store, and Authenticate derives the key
 * from the password. Only after that can keys be read or written. Each Key entry is matched by
 * version, UserID and HostID, and failures return false with LastError set.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace Galvira.EBICS
{
	/// <summary>
	/// A password-protected key file named by SecurityMediumID. The private keys are kept
	/// AES-encrypted under a key derived from the password; a check value tells a wrong password
	/// apart from a damaged file.
	/// </summary>

	public class EbicsSecurityMediumFile : IEbicsSecurityMedium, IEbicsSecurityMediumPrivKeys
	{
		private string m_sPath;
		private XmlDocument m_xmlStore;
		/// <summary>
		/// Holds the 48 derived bytes: the AES key, then the check value.
		/// </summary>
		private byte[] m_vbKey;
		private EbicsSecurityMediumState m_nState = EbicsSecurityMediumState.Released;
		private EbicsSecurityMediumErrorCode m_nLastError = EbicsSecurityMediumErrorCode.Success;

		public EbicsSecurityMediumState State {
			get { return m_nState; }
		}

		public EbicsSecurityMediumErrorCode LastError {
			get { return m_nLastError; }
		}

		/// <summary>
		/// Create a new empty key store, protected by sPassword, and leave it authenticated.
		/// </summary>
		public void Create(string sPath, string sPassword)
		{
			byte[] vbSalt = new byte[16];
			// A fresh random 16-byte salt per store makes the same password derive different keys
			// in different files.
			RandomNumberGenerator.Create().GetBytes(vbSalt);
			m_sPath = sPath;
			m_xmlStore = new XmlDocument();
			m_xmlStore.AppendChild(m_xmlStore.CreateElement("EbicsKeyStore"));
			m_xmlStore.DocumentElement.SetAttribute("Salt", Convert.ToBase64String(vbSalt));
			// _Derive reads the salt from the document, so the Salt attribute must be set first.
			byte[] vbDerived = _Derive(sPassword);
			m_xmlStore.DocumentElement.SetAttribute("Check", Convert.ToBase64String(vbDerived, 32, 16));
			OnSave(m_xmlStore.OuterXml);
			m_vbKey = vbDerived;
			m_nState = EbicsSecurityMediumState.Authenticated;
		}

		public bool Select(string sID)
		{
			m_sPath = sID;
			string sStore = OnLoad();
			// Only a null from OnLoad counts as NotFound. A failed Select leaves State as it was.
			if (sStore == null) return _Fail(EbicsSecurityMediumErrorCode.NotFound);
			try {
				m_xmlStore = new XmlDocument();
				m_xmlStore.LoadXml(sStore);
				// Decoding the salt here makes a malformed Salt fail as BadFormat now rather than
				// later in Authenticate.
				Convert.FromBase64String(m_xmlStore.DocumentElement.GetAttribute("Salt"));
			}
			catch (Exception) {
				return _Fail(EbicsSecurityMediumErrorCode.BadFormat);
			}
			if (m_xmlStore.DocumentElement.Name != "EbicsKeyStore") return _Fail(EbicsSecurityMediumErrorCode.BadFormat);
			m_nState = EbicsSecurityMediumState.Selected;
			return true;
		}

		public bool Authenticate(string sPassword)
		{
			// Needs a loaded store, since the salt comes from it. PBKDF2 with 10000 rounds makes
			// each try slow.
			byte[] vbDerived = _Derive(sPassword);
			// Only bytes 32 to 47, the check value, are compared with the stored Check. On a
			// mismatch, m_vbKey and State stay as they were.
			if (Convert.ToBase64String(vbDerived, 32, 16) != m_xmlStore.DocumentElement.GetAttribute("Check"))
				return _Fail(EbicsSecurityMediumErrorCode.WrongPassword);
			m_vbKey = vbDerived;
			m_nState = EbicsSecurityMediumState.Authenticated;
			return true;
		}

		public void Release()
		{
			m_vbKey = null;
			m_xmlStore = null;
			m_nState = EbicsSecurityMediumState.Released;
		}

		public EbicsPubKeyInfo GetPubKey(EbicsContact aContact, EbicsSecurityCode nCode)
		{
			EbicsPrivKey aPrivKey = GetPrivKey(aContact, nCode);
			return (aPrivKey != null) ? aPrivKey.GetPublicKeyInfo() : null;
		}

		public EbicsPrivKey GetPrivKey(EbicsContact aContact, EbicsSecurityCode nCode)
		{
			XmlElement xmlKey = _FindKey(aContact, nCode);
			if (xmlKey == null) return null;
			// The entry layout is a 16-byte IV, then the AES ciphertext of the RSA key in XML.
			byte[] vbData = Convert.FromBase64String(xmlKey.InnerText);
			Aes aAes = Aes.Create();
			// _GetAesKey throws InvalidOperationException unless the medium is authenticated.
			aAes.Key = _GetAesKey();
			aAes.IV = new EbicsDataBuffer(vbData, 0, 16).ToArray();
			RSA aRSA = RSA.Create();
			aRSA.FromXmlString(Encoding.UTF8.GetString(aAes.CreateDecryptor().TransformFinalBlock(vbData, 16, vbData.Length - 16)));
			EbicsPrivKey aPrivKey = new EbicsPrivKey(nCode, XmlConvert.ToDateTime(xmlKey.GetAttribute("TimeStamp"), XmlDateTimeSerializationMode.RoundtripKind), aRSA);
			aPrivKey.UserID = aContact.UserID;
			aPrivKey.HostID = aContact.HostID;
			return aPrivKey;
		}

		public void StorePrivKey(EbicsContact aContact, EbicsPrivKey aPrivKey)
		{
			// An existing entry for the same version, UserID and HostID is reused, and its content
			// is replaced.
			XmlElement xmlKey = _FindKey(aContact, aPrivKey.Version);
			if (xmlKey == null) {
				xmlKey = m_xmlStore.CreateElement("Key");
				xmlKey.SetAttribute("Version", EbicsSecurity.CodeToString(aPrivKey.Version));
				xmlKey.SetAttribute("UserID", aContact.UserID);
				xmlKey.SetAttribute("HostID", aContact.HostID);
				m_xmlStore.DocumentElement.AppendChild(xmlKey);
			}
			Aes aAes = Aes.Create();
			aAes.Key = _GetAesKey();
			byte[] vbRSA = Encoding.UTF8.GetBytes(aPrivKey.RSA.ToXmlString(true));
			// Aes.Create gives a new random IV each time. It is stored in front of the ciphertext
			// so GetPrivKey can read it back.
			EbicsDataBuffer aData = new EbicsDataBuffer(aAes.IV);
			aData.AppendByteArray(aAes.CreateEncryptor().TransformFinalBlock(vbRSA, 0, vbRSA.Length));
			xmlKey.InnerText = aData.ToBase64();
			xmlKey.SetAttribute("TimeStamp", XmlConvert.ToString(aPrivKey.TimeStamp, XmlDateTimeSerializationMode.RoundtripKind));
			OnSave(m_xmlStore.OuterXml);
		}

		/// <summary>
		/// The stored key store, or null when there is none.
		/// </summary>
		protected virtual string OnLoad()
		{
			return File.Exists(m_sPath) ? File.ReadAllText(m_sPath) : null;
		}

		protected virtual void OnSave(string sStore)
		{
			File.WriteAllText(m_sPath, sStore);
		}

		private bool _Fail(EbicsSecurityMediumErrorCode nError)
		{
			m_nLastError = nError;
			return false;
		}

		/// <summary>
		/// 48 bytes from the password: the AES key, then the check value.
		/// </summary>
		private byte[] _Derive(string sPassword)
		{
			byte[] vbSalt = Convert.FromBase64String(m_xmlStore.DocumentElement.GetAttribute("Salt"));
			// Rfc2898DeriveBytes is PBKDF2, with HMAC-SHA1 by default. The 48 bytes cover the
			// 32-byte AES key and the 16-byte check value.
			return new Rfc2898DeriveBytes(sPassword, vbSalt, 10000).GetBytes(48);
		}

		private byte[] _GetAesKey()
		{
			if (m_nState != EbicsSecurityMediumState.Authenticated) throw new InvalidOperationException("SecurityMedium not Authenticated");
			return new EbicsDataBuffer(m_vbKey, 0, 32).ToArray();
		}

		private XmlElement _FindKey(EbicsContact aContact, EbicsSecurityCode nCode)
		{
			// GetElementsByTagName searches all descendants, and the first entry matching version,
			// UserID and HostID wins.
			foreach (XmlElement xmlKey in m_xmlStore.DocumentElement.GetElementsByTagName("Key")) {
				if (xmlKey.GetAttribute("Version") == EbicsSecurity.CodeToString(nCode) && xmlKey.GetAttribute("UserID") == aContact.UserID && xmlKey.GetAttribute("HostID") == aContact.HostID)
					return xmlKey;
			}
			return null;
		}
	}
}
