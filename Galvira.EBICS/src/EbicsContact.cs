/*
 * Holds every client-side setting for one EBICS host connection: the IDs, the bank and user public
 * keys, which security medium to use, the algorithm versions, the host URL and timeout, and
 * free-form parameters. Each validating property setter ends in _SetUpdate, which either calls the
 * contact folder's Update(this) at once or, while BeginUpdate calls are outstanding, marks the
 * change as pending until EndUpdate. The order operations share one pattern: CreateSecurityMedium,
 * a password prompt through EbicsPasswordForm, then Sign or Send, with the medium released
 * afterwards. Send fills in missing user public keys from the medium before running an
 * EbicsTransaction. BuildXml and ParseXml convert the settings to and from an "ebicsContact"
 * element.
 */
using System;
using System.Reflection;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using Galvira.Crypto;
using Galvira.EBICS;
using Galvira.EBICS.Win32;

namespace Galvira.EBICS
{
	/// <summary>
	/// EBICS Contact encapsules all client specific data for one connection to an EBICS Host.
	/// </summary>
	public class EbicsContact : EbicsElement
	{
		#region Definitions

		/// <summary>
		/// Maximum length of the HostID value.
		/// </summary>
		public const int MAXHOSTIDLENGTH = 35;

		/// <summary>
		/// Maximum length of the PartnerID value.
		/// </summary>
		public const int MAXPARTNERIDLENGTH = 35;

		/// <summary>
		/// Maximum length of the UserID value.
		/// </summary>
		public const int MAXUSERIDLENGTH = 35;

		/// <summary>
		/// Maximum length of the SystemID value.
		/// </summary>
		public const int MAXSYSTEMIDLENGTH = 35;

		/// <summary>
		/// Default value of the property <see cref="EbicsContact.HostTimeout" />.
		/// </summary>
		public const int DEFAULTHOSTTIMEOUT = 30 * 1000;

		#endregion

		#region Fields

		/// <summary>
		/// Receives Update(this) whenever a setting changes; while it is null, _SetUpdate does
		/// nothing and changes are neither stored nor queued.
		/// </summary>
		private IEbicsContactFolder m_aContactFolder;
	
		/// <summary>
		/// Set to a new Guid in the constructor and replaced only by ParseXml; there is no setter.
		/// </summary>
		private Guid m_tContactGuid;
		private string m_sContactName;

		private EbicsVersion m_nVersion;
		private string m_sHostID;	
		private string m_sPartnerID;
		private string m_sUserID;
		private string m_sSystemID;

		/// <summary>
		/// Bank keys; the setters accept only X-family versions for authentication and E-family
		/// versions for encryption, while ParseXml assigns these fields without those checks.
		/// </summary>
		private EbicsPubKeyInfo m_aBankAuthenticationPubKey;
		private EbicsPubKeyInfo m_aBankEncryptionPubKey;

		/// <summary>
		/// Either null or a four-digit string when set through the property; ParseXml puts "0000"
		/// here when the element is missing.
		/// </summary>
		private string m_sSecurityMedium;
		private EbicsSecurityMediumType m_nSecurityMediumType;
		private string m_sSecurityMediumID;
		/// <summary>
		/// With the class name below, this lets CreateSecurityMedium load a custom medium type
		/// through _Create instead of the built-in one.
		/// </summary>
		private string m_sSecurityMediumAssemblyName;
		private string m_sSecurityMediumClassName;

		/// <summary>
		/// The setters restrict these to X001/X002, E001/E002 and A004/A005/A006; ParseXml defaults
		/// them to X001, E001 and A004 when the elements are absent.
		/// </summary>
		private EbicsSecurityCode m_nAuthenticationVersion;
		private EbicsSecurityCode m_nEncryptionVersion;
		private EbicsSecurityCode m_nSignatureVersion;

		/// <summary>
		/// No setters: Send, SendUserKey, SendSystemKeys and ParseXml are the only places that
		/// assign these.
		/// </summary>
		private EbicsPubKeyInfo m_aUserAuthenticationPubKey;
		private EbicsPubKeyInfo m_aUserEncryptionPubKey;
		private EbicsPubKeyInfo m_aUserSignaturePubKey;

		private string m_sHostURL;
		/// <summary>
		/// Zero means "use DEFAULTHOSTTIMEOUT": the getter maps it to 30000 and BuildXml leaves it
		/// out, so it reads back as 0.
		/// </summary>
		private int m_nHostTimeout;

		private EbicsParameters m_vParameters;

	
		private int m_nSuspendUpdateCount; // count of pending BeginUpdate() calls
		private bool m_fUpdate; // true, if notification pending

		#endregion

		#region Constructors

		/// <summary>
		/// Subscribing to Parameters.Changed routes parameter edits through _SetUpdate, so they
		/// reach the contact folder the same way property changes do.
		/// </summary>
		public EbicsContact()
		{
			m_tContactGuid = Guid.NewGuid();
			m_vParameters = new EbicsParameters();
			m_vParameters.Changed += new EventHandler(Parameters_Changed);
		}

		#endregion

		#region Properties

		/// <summary>
		/// The <see cref="IEbicsContactFolder" /> object containig this contact.
		/// </summary>
		public IEbicsContactFolder ContactFolder
		{
			get { return m_aContactFolder; }
			set { m_aContactFolder = value; }
		}

		/// <summary>
		/// A unique identifier for this contact.
		/// Will be assigned when a contact is created.
		/// </summary>
		public Guid ContactGuid
		{
			get { return m_tContactGuid; }
		}

		/// <summary>
		/// Unlike the ID setters, this does not accept null, because Trim is called on value
		/// directly; a name that is blank after trimming throws ArgumentException, and the folder
		/// is notified only when the trimmed name differs.
		/// </summary>
		public string ContactName
		{
			get { return m_sContactName; }
			set 
			{ 
				string s = value.Trim();
				if (s == string.Empty)
					throw new ArgumentException();
				if (m_sContactName != s)
				{
					m_sContactName = s;
					_SetUpdate();
				}
			}
		}

		public EbicsVersion Version
		{
			get { return m_nVersion; }
			set 
			{ 
				if (m_nVersion != value)
				{
					m_nVersion = value;
					_SetUpdate();
				}
			}
		}
	
		/// <summary>
		/// s is the result of EbicsUtil.Trim. A null result clears the ID; an empty result, or one
		/// longer than MAXHOSTIDLENGTH (35) characters, throws ArgumentException. The folder is
		/// notified only when the stored value changes.
		/// </summary>
		public string HostID
		{
			get { return m_sHostID; }
			set 
			{ 
				string s = EbicsUtil.Trim(value);
				if (s != null && ((s == String.Empty) || (s.Length > MAXHOSTIDLENGTH)))
					throw new ArgumentException("HostID");
				if (m_sHostID != s)
				{
					m_sHostID = s;
					_SetUpdate();
				}
			}
		}

		/// <summary>
		/// Same rule as HostID, limited by MAXPARTNERIDLENGTH.
		/// </summary>
		public string PartnerID
		{
			get { return m_sPartnerID; }
			set 
			{ 
				string s = EbicsUtil.Trim(value);
				if (s != null && ((s == String.Empty) || (s.Length > MAXPARTNERIDLENGTH)))
					throw new ArgumentException("PartnerID");
				if (m_sPartnerID != s)
				{
					m_sPartnerID = s;
					_SetUpdate();
				}
			}
		}

		/// <summary>
		/// Same rule as HostID, limited by MAXUSERIDLENGTH.
		/// </summary>
		public string UserID
		{
			get { return m_sUserID; }
			set 
			{ 
				string s = EbicsUtil.Trim(value);
				if (s != null && ((s == String.Empty) || (s.Length > MAXUSERIDLENGTH)))
					throw new ArgumentException("UserID");
				if (m_sUserID != s)
				{
					m_sUserID = s;
					_SetUpdate();
				}
			}
		}

		/// <summary>
		/// Same rule as HostID, limited by MAXSYSTEMIDLENGTH.
		/// </summary>
		public string SystemID
		{
			get { return m_sSystemID; }
			set 
			{ 
				string s = EbicsUtil.Trim(value);
				if (s != null && ((s == String.Empty) || (s.Length > MAXSYSTEMIDLENGTH)))
					throw new ArgumentException("SystemID");
				if (m_sSystemID != s)
				{
					m_sSystemID = s;
					_SetUpdate();
				}
			}
		}

		/// <summary>
		/// Null clears the key. A non-null key must carry version X001 or X002; for example, an
		/// E002 key throws ArgumentException.
		/// </summary>
		public EbicsPubKeyInfo BankAuthenticationPubKey
		{
			get { return m_aBankAuthenticationPubKey; }
			set 
			{ 
				if (value != null)
				{
					if (value.Version != EbicsSecurityCode.X001 && value.Version != EbicsSecurityCode.X002)
						throw new ArgumentException("BankAuthenticationPubKey");
				}
				if (m_aBankAuthenticationPubKey != value)
				{
					m_aBankAuthenticationPubKey = value;
					_SetUpdate();
				}
			}
		}

		/// <summary>
		/// Null clears the key; a non-null key must carry version E001 or E002.
		/// </summary>
		public EbicsPubKeyInfo BankEncryptionPubKey
		{
			get { return m_aBankEncryptionPubKey; }
			set 
			{ 
				if (value != null)
				{
					if (value.Version != EbicsSecurityCode.E001 && value.Version != EbicsSecurityCode.E002)
						throw new ArgumentException("BankEncryptionPubKey");
				}
				if (m_aBankEncryptionPubKey != value)
				{
					m_aBankEncryptionPubKey = value;
					_SetUpdate();
				}
			}
		}

		/// <summary>
		/// Null is allowed. Otherwise the trimmed value must be exactly four digits: "0100" passes,
		/// while "100" or "01A0" throw ArgumentException.
		/// </summary>
		public string SecurityMedium
		{
			get { return m_sSecurityMedium; }
			set 
			{ 
				string s = EbicsUtil.Trim(value);
				if (s != null && (s.Length != 4 || !EbicsUtil.IsDigits(s)))
					throw new ArgumentException("SecurityMedium");
				if (m_sSecurityMedium != s)
				{
					m_sSecurityMedium = s;
					_SetUpdate();
				}
			}
		}

		public EbicsSecurityMediumType SecurityMediumType
		{
			get { return m_nSecurityMediumType; }
			set 
			{ 
				if (m_nSecurityMediumType != value)
				{
					m_nSecurityMediumType = value;
					_SetUpdate();
				}
			}
		}

		/// <summary>
		/// Trimmed but not validated; CreateSecurityMedium does not read it, but ExportKeys passes
		/// it to Select.
		/// </summary>
		public string SecurityMediumID
		{
			get { return m_sSecurityMediumID; }
			set 
			{ 
				string s = EbicsUtil.Trim(value);
				if (m_sSecurityMediumID != s)
				{
					m_sSecurityMediumID = s;
					_SetUpdate();
				}
			}
		}

		/// <summary>
		/// Stored exactly as given (not trimmed); a null value makes _Create search the executing
		/// assembly.
		/// </summary>
		public string SecurityMediumAssemblyName
		{
			get { return m_sSecurityMediumAssemblyName; }
			set 
			{ 
				if (value != m_sSecurityMediumAssemblyName)
				{
					m_sSecurityMediumAssemblyName = value;
					_SetUpdate();
				}
			}
		}

		public string SecurityMediumClassName
		{
			get { return m_sSecurityMediumClassName; }
			set 
			{ 
				if (value != m_sSecurityMediumClassName)
				{
					m_sSecurityMediumClassName = value;
					_SetUpdate();
				}
			}
		}

		/// <summary>
		/// Any value other than X001 or X002, including Undefined, throws ArgumentException, so
		/// this setter can never store Undefined.
		/// </summary>
		public EbicsSecurityCode AuthenticationVersion
		{
			get { return m_nAuthenticationVersion; }
			set
			{
				switch (value)
				{
					case EbicsSecurityCode.X001:
					case EbicsSecurityCode.X002:
						if (value != m_nAuthenticationVersion)
						{
							m_nAuthenticationVersion = value;
							_SetUpdate();
						}
						break;
					default:
						throw new ArgumentException();
				}
			}
		}

		/// <summary>
		/// Accepts only E001 or E002; any other value throws ArgumentException.
		/// </summary>
		public EbicsSecurityCode EncryptionVersion
		{
			get { return m_nEncryptionVersion; }
			set
			{
				switch (value)
				{
					case EbicsSecurityCode.E001:
					case EbicsSecurityCode.E002:
						if (value != m_nEncryptionVersion)
						{
							m_nEncryptionVersion = value;
							_SetUpdate();
						}
						break;
					default:
						throw new ArgumentException();
				}
			}
		}

		/// <summary>
		/// Accepts only A004, A005 or A006; Sign(EbicsOrder, IEbicsSecurityMedium) still checks for
		/// Undefined, which can only come from the field's initial value.
		/// </summary>
		public EbicsSecurityCode SignatureVersion
		{
			get { return m_nSignatureVersion; }
			set
			{
				if (value != EbicsSecurityCode.A004 && value != EbicsSecurityCode.A005 && value != EbicsSecurityCode.A006)
					throw new ArgumentException();
				if (value != m_nSignatureVersion)
				{
					m_nSignatureVersion = value;
					_SetUpdate();
				}
			}
		}

		/// <summary>
		/// Read-only; filled by Send when any of the three user keys is missing, or by
		/// SendSystemKeys.
		/// </summary>
		public EbicsPubKeyInfo UserAuthenticationPubKey
		{
			get { return m_aUserAuthenticationPubKey; }
		}

		/// <summary>
		/// The public encryption key for this contact.
		/// This is a readonly property. It will be obtained from the security medium by a <see cref="Send(EbicsOrder, IEbicsSecurityMedium)" /> call.
		/// </summary>
		public EbicsPubKeyInfo UserEncryptionPubKey
		{
			get { return m_aUserEncryptionPubKey; }
		}

		/// <summary>
		/// The public signature key for this contact.
		/// This is a readonly property. It will be obtained from the security medium by a <see cref="Send(EbicsOrder, IEbicsSecurityMedium)" /> call.
		/// </summary>
		public EbicsPubKeyInfo UserSignaturePubKey
		{
			get { return m_aUserSignaturePubKey; }
		}

		public string HostURL
		{
			get { return m_sHostURL; }
			set 
			{ 
				string s = EbicsUtil.Trim(value);
				if (s != null)
				{
					Uri aUri = new Uri(s);
					if (aUri.Scheme != Uri.UriSchemeHttps)
						throw new ArgumentException();
				}
				if (m_sHostURL != s)
				{
					m_sHostURL = s;
					_SetUpdate();
				}
			}
		}

		/// <summary>
		/// Setting 0 brings back the default: the getter then returns 30000. Negative values throw
		/// ArgumentOutOfRangeException.
		/// </summary>
		public int HostTimeout
		{
			get { return m_nHostTimeout == 0 ? DEFAULTHOSTTIMEOUT : m_nHostTimeout; }
			set 
			{ 
				if (value < 0)
					throw new ArgumentOutOfRangeException();
				if (m_nHostTimeout != value)
				{
					m_nHostTimeout = value;
					_SetUpdate();
				}
			}
		}

		/// <summary>
		/// Only the reference is read-only; edits to the collection raise Changed, which the
		/// constructor wired to _SetUpdate.
		/// </summary>
		public EbicsParameters Parameters
		{
			get { return m_vParameters; }
		}

		/// <summary>
		/// Prepare an instance of security medium according to current settings.
		/// </summary>
		/// <returns>Descendant of IEbicsSecurityMedium</returns>
		public IEbicsSecurityMedium CreateSecurityMedium()
		{
			// For Undefined, File and SmartCard, a non-null class name overrides the built-in type
			// and is loaded through _Create. Void always uses EbicsSecurityMediumVoid bound to
			// this contact. Undefined without a class name, or any other type, yields null, which
			// every caller in this class turns into an EbicsException.
			IEbicsSecurityMedium aSecMedium; 
			switch (m_nSecurityMediumType)
			{
				case EbicsSecurityMediumType.Undefined:
					if (m_sSecurityMediumClassName == null)
						aSecMedium = null;
					else
						aSecMedium = (IEbicsSecurityMedium)_Create(m_sSecurityMediumClassName, m_sSecurityMediumAssemblyName);
					break;
				case EbicsSecurityMediumType.File:
					if (m_sSecurityMediumClassName == null)
						aSecMedium = new EbicsSecurityMediumFile();
					else
						aSecMedium = (IEbicsSecurityMedium)_Create(m_sSecurityMediumClassName, m_sSecurityMediumAssemblyName);
					break;
				case EbicsSecurityMediumType.SmartCard:
					if (m_sSecurityMediumClassName == null)
						aSecMedium = new EbicsSecurityMediumSeccos();
					else
						aSecMedium = (IEbicsSecurityMedium)_Create(m_sSecurityMediumClassName, m_sSecurityMediumAssemblyName);
					break;
				case EbicsSecurityMediumType.Void:
					aSecMedium = new EbicsSecurityMediumVoid(this);
					break;
				default:
					aSecMedium = null;
					break;
			}
			return aSecMedium;
		}

		/// <summary>
		/// Returns a medium that has passed the password prompt; the caller then owns it and must
		/// Release it. If the prompt returns null, the medium is released and null is returned; if
		/// the prompt throws, the medium is released before the exception is rethrown.
		/// </summary>
		public IEbicsSecurityMedium AuthenticateSecurityMedium()
		{
			// Create SecMedium
			IEbicsSecurityMedium aSecMedium = CreateSecurityMedium();
			if (aSecMedium == null)
				throw new EbicsException("Failed to create security medium.");

			// Get password from user
			try
			{
				EbicsPasswordForm aPasswordForm = new EbicsPasswordForm();
				// A non-null password from Authenticate is the only success signal used here; the
				// password string itself is not kept.
				string sPassword = aPasswordForm.Authenticate(null, this, aSecMedium);
				if (sPassword != null)
					return aSecMedium;
				else
					aSecMedium.Release();
			}
			catch
			{
				aSecMedium.Release();
				throw;
			}
			return null;
		}

		/// <summary>
		/// Convenience wrapper that owns the medium for the whole call: it prompts, signs only if a
		/// password came back, and releases the medium in finally. A cancelled prompt returns
		/// without signing and without an error.
		/// </summary>
		public void Sign(EbicsOrder aOrder)
		{
			if (aOrder == null)
				throw new ArgumentNullException();

			// check for brandnew settings
			if (aOrder.OrderType == null || aOrder.OrderData == null || aOrder.OrderAttribute == null)
				throw new ArgumentException();

			// Create SecMedium
			IEbicsSecurityMedium aSecMedium = CreateSecurityMedium();
			if (aSecMedium == null)
				throw new EbicsException("Failed to create security medium.");

			try
			{
				// Get password from user
				EbicsPasswordForm aPasswordForm = new EbicsPasswordForm();
				string sPassword = aPasswordForm.Authenticate(null, this, aSecMedium);
				if (sPassword != null)
				{
					Sign(aOrder, aSecMedium);
				}
			}
			finally { aSecMedium.Release(); }
		}

		/// <summary>
		/// Unlike Send, this requires OrderData. The medium must already be Authenticated, for
		/// example through AuthenticateSecurityMedium, and a SignatureVersion must be set, or
		/// InvalidOperationException is thrown.
		/// </summary>
		public void Sign(EbicsOrder aOrder, IEbicsSecurityMedium aSecurityMedium)
		{
			if (aOrder == null || aSecurityMedium == null)
				throw new ArgumentNullException();

			// check for brandnew settings
			if (aOrder.OrderType == null || aOrder.OrderData == null || aOrder.OrderAttribute == null)
				throw new ArgumentException();

			// check SecurityMedium
			if (aSecurityMedium.State != EbicsSecurityMediumState.Authenticated)
				throw new ArgumentException("SecurityMedium not Authenticated");

			if (m_nSignatureVersion == EbicsSecurityCode.Undefined)
				throw new InvalidOperationException();

			aOrder.Sign(this, aSecurityMedium);
		}

		/// <summary>
		/// Requires only OrderType and OrderAttribute, not OrderData. Returns
		/// EbicsErrorClass.Undefined when the password prompt yields null, because the order is
		/// then never sent.
		/// </summary>
		public EbicsErrorClass Send(EbicsOrder aOrder)
		{
			if (aOrder == null)
				throw new ArgumentNullException();

			// check for brandnew settings
			if (aOrder.OrderType == null || aOrder.OrderAttribute == null)
				throw new ArgumentException();

			// Create SecMedium
			IEbicsSecurityMedium aSecMedium = CreateSecurityMedium();
			if (aSecMedium == null)
				throw new EbicsException("Failed to create security medium.");

			EbicsErrorClass nResult = EbicsErrorClass.Undefined;
			try
			{
				// Get password from user
				EbicsPasswordForm aPasswordForm = new EbicsPasswordForm();
				string sPassword = aPasswordForm.Authenticate(null, this, aSecMedium);
				if (sPassword != null)
					nResult = Send(aOrder, aSecMedium);
			}
			finally { aSecMedium.Release(); }

			return nResult;
		}

		/// <summary>
		/// Uses a new default EbicsTransport for each call.
		/// </summary>
		public EbicsErrorClass Send(EbicsOrder aOrder, IEbicsSecurityMedium aSecurityMedium)
		{
			return Send(aOrder, aSecurityMedium, new EbicsTransport());
		}

		public EbicsErrorClass Send(EbicsOrder aOrder, IEbicsSecurityMedium aSecurityMedium, EbicsTransport aTransport)
		{
			if (aOrder == null || aSecurityMedium == null)
				throw new ArgumentNullException();

			// check for brandnew settings
			if (aOrder.OrderType == null || aOrder.OrderAttribute == null)
				throw new ArgumentException("Incomplete EbicsOrder");

			// check SecurityMedium
			if (aSecurityMedium.State != EbicsSecurityMediumState.Authenticated)
				throw new ArgumentException("SecurityMedium not Authenticated");
			
			string sOrderType = aOrder.OrderType;
			// INI and HIA uploads are exempt from order signing. Other uploads are signed here
			// only when they carry no signatures yet, so an order already signed through Sign
			// keeps its signatures and is not signed twice.
			if (aOrder.Upload && sOrderType != "INI" && sOrderType != "HIA")
			{
				if (aOrder.OrderSignatures.Count == 0)
				{
					aOrder.Sign(this, aSecurityMedium);
				}
			}

			// If any one of the three user keys is missing, all three are read again from the
			// medium for the current version codes, and the folder is notified once.
			if (m_aUserAuthenticationPubKey == null || m_aUserEncryptionPubKey == null || m_aUserSignaturePubKey == null)
			{
				m_aUserAuthenticationPubKey = aSecurityMedium.GetPubKey(this, m_nAuthenticationVersion);
				m_aUserEncryptionPubKey = aSecurityMedium.GetPubKey(this, m_nEncryptionVersion);
				m_aUserSignaturePubKey = aSecurityMedium.GetPubKey(this, m_nSignatureVersion);
				_SetUpdate();
			}

			// The transaction gets the contact, order and medium, with the chosen transport set
			// before Execute; its result class is returned as is.
			EbicsTransaction aTransaction = new EbicsTransaction(this, aOrder, aSecurityMedium);
			aTransaction.Transport = aTransport;
			return aTransaction.Execute();
		}

		/// <summary>
		/// The EbicsErrorClass from Send is discarded; callers inspect the returned order to learn
		/// the outcome and read the bank keys.
		/// </summary>
		public EbicsOrderHPB DownloadBankKeys(IEbicsSecurityMedium aSecMedium)
		{
			if (aSecMedium == null)
				throw new ArgumentNullException();			
			EbicsOrderHPB aOrder = new EbicsOrderHPB();
			this.Send(aOrder, aSecMedium);
			return aOrder;
		}

		/// <summary>
		/// Uses the signature key already on the medium if there is one. Otherwise it generates a
		/// key of DefaultKeyLength for SignatureVersion, tags it with UserID and HostID, stores it,
		/// and takes its public part. Returns null when the medium cannot store private keys.
		/// IniLetterNeeded is set only when a new key was generated and the INI order succeeded.
		/// </summary>
		public EbicsOrderINI SendUserKey(IEbicsSecurityMedium aSecMedium)
		{
			if (aSecMedium == null)
				throw new ArgumentNullException();

			bool fPrintLetter = false;
			// Used here only for DefaultKeyLength.
			EbicsSecurity aSecurity = new EbicsSecurity(m_nSignatureVersion);
			m_aUserSignaturePubKey = aSecMedium.GetPubKey(this, m_nSignatureVersion);
			if (m_aUserSignaturePubKey == null)
			{
				// Try to generate a new key
				IEbicsSecurityMediumPrivKeys aSecMedKeys = aSecMedium as IEbicsSecurityMediumPrivKeys;
				if (aSecMedKeys == null)
					return null;

				fPrintLetter = true;
				EbicsPrivKey aPrivKey = EbicsPrivKey.Generate(m_nSignatureVersion, aSecurity.DefaultKeyLength);
				aPrivKey.UserID = m_sUserID;
				aPrivKey.HostID = m_sHostID;
				aSecMedKeys.StorePrivKey(this, aPrivKey);
				m_aUserSignaturePubKey = aPrivKey.GetPublicKeyInfo();
			}

			// Built only after m_aUserSignaturePubKey is in place.
			EbicsOrderINI aOrder = new EbicsOrderINI(this, aSecMedium);
			this.Send(aOrder, aSecMedium);
			if (aOrder.Success && fPrintLetter)
				m_vParameters["IniLetterNeeded"] = true;
			return aOrder;
		}

		/// <summary>
		/// Handles the authentication key first, then the encryption key, each taken from the
		/// medium or generated. Generating the authentication key first lets the encryption step
		/// reuse it. Returns null as soon as a missing key cannot be generated because the medium
		/// cannot store private keys.
		/// </summary>
		public EbicsOrderHIA SendSystemKeys(IEbicsSecurityMedium aSecMedium)
		{
			if (aSecMedium == null)
				throw new ArgumentNullException();

			bool fPrintLetter = false;
			EbicsSecurity aSecurity;

			// First = Authentication Key
			aSecurity = new EbicsSecurity(m_nAuthenticationVersion);
			m_aUserAuthenticationPubKey = aSecMedium.GetPubKey(this, m_nAuthenticationVersion);
			if (m_aUserAuthenticationPubKey == null)
			{
				// Try to generate a new key
				IEbicsSecurityMediumPrivKeys aSecMedKeys = aSecMedium as IEbicsSecurityMediumPrivKeys;
				if (aSecMedKeys == null)
					return null;

				fPrintLetter = true;
				EbicsPrivKey aPrivKey = EbicsPrivKey.Generate(m_nAuthenticationVersion, aSecurity.DefaultKeyLength);
				aPrivKey.UserID = m_sUserID;
				aPrivKey.HostID = m_sHostID;
				aSecMedKeys.StorePrivKey(this, aPrivKey);
				m_aUserAuthenticationPubKey = aPrivKey.GetPublicKeyInfo();
			}

			// Second = Encryption Key
			aSecurity = new EbicsSecurity(m_nEncryptionVersion);
			m_aUserEncryptionPubKey = aSecMedium.GetPubKey(this, m_nEncryptionVersion);
			if (m_aUserEncryptionPubKey == null)
			{
				// Try to generate a new key
				IEbicsSecurityMediumPrivKeys aSecMedKeys = aSecMedium as IEbicsSecurityMediumPrivKeys;
				if (aSecMedKeys == null)
					return null;

				fPrintLetter = true;
				EbicsPrivKey aPrivKeyE;
				// If the stored authentication key's length lies within the encryption
				// MinKeyLength..MaxKeyLength range, the encryption key is built from the same RSA
				// material and timestamp under EncryptionVersion. Otherwise a fresh key of
				// DefaultKeyLength is generated.
				EbicsPrivKey aPrivKeyX = aSecMedKeys.GetPrivKey(this, m_nAuthenticationVersion);
				if (aPrivKeyX != null && aPrivKeyX.KeyLength >= aSecurity.MinKeyLength && aPrivKeyX.KeyLength <= aSecurity.MaxKeyLength)
				{
					aPrivKeyE = new EbicsPrivKey(
						m_nEncryptionVersion,
						aPrivKeyX.TimeStamp, 
						aPrivKeyX.RSA);
				}
				else
				{
					aPrivKeyE = EbicsPrivKey.Generate(m_nEncryptionVersion, aSecurity.DefaultKeyLength);
				}
				aPrivKeyE.UserID = m_sUserID;
				aPrivKeyE.HostID = m_sHostID;
				aSecMedKeys.StorePrivKey(this, aPrivKeyE);
				m_aUserEncryptionPubKey = aPrivKeyE.GetPublicKeyInfo();
			}

			EbicsOrderHIA aOrder = new EbicsOrderHIA(this, aSecMedium);
			this.Send(aOrder, aSecMedium);
			// Set only when at least one of the two keys was generated and HIA succeeded.
			if (aOrder.Success && fPrintLetter)
				m_vParameters["IniLetterNeeded"] = true;
			return aOrder;
		}

		/// <summary>
		/// Moves the private keys from a file medium into a Void medium protected by the same
		/// password, then switches the contact to type Void. It clears SecurityMediumID,
		/// AssemblyName and ClassName and takes the Void medium's SecurityMedium code. The fields
		/// are written directly, bypassing setter validation, and BeginUpdate/EndUpdate make the
		/// folder receive a single Update once all of them are consistent.
		/// </summary>
		public void InternalizeKeyFile()
		{
			if (m_nSecurityMediumType != EbicsSecurityMediumType.File)
				throw new InvalidOperationException();

			// Create SecMedium
			IEbicsSecurityMedium aSecMedium = CreateSecurityMedium();
			if (aSecMedium == null)
				throw new EbicsException("Failed to create security medium.");

			// Get Keys
			if (!(aSecMedium is IEbicsSecurityMediumPrivKeys))
			{
				aSecMedium.Release();
				throw new EbicsException("Failed to obtain private keys.");
			}

			// Get password from user
			EbicsPasswordForm aPasswordForm = new EbicsPasswordForm();
			string sPassword;
			try
			{
				sPassword = aPasswordForm.Authenticate(null, this, aSecMedium);
			}
			catch
			{
				aSecMedium.Release();
				throw;
			}
			// A cancelled prompt leaves the contact unchanged.
			if (sPassword == null)
			{
				aSecMedium.Release();
				return;
			}
	
			this.BeginUpdate();
			try
			{
				// Created with a null name and the password just entered, so the internalized keys
				// stay under that password.
				EbicsSecurityMediumVoid aVoidSecMedium = new EbicsSecurityMediumVoid(this);
				try
				{
					aVoidSecMedium.Create(null, sPassword);
					EbicsPrivKey.CopyPrivKeys(this, aSecMedium, aVoidSecMedium);
				}
				finally
				{
					aVoidSecMedium.Release();
				}

				m_sSecurityMedium = aVoidSecMedium.SecurityMedium;
				m_nSecurityMediumType = EbicsSecurityMediumType.Void;
				m_sSecurityMediumID = null;
				m_sSecurityMediumAssemblyName = null;
				m_sSecurityMediumClassName = null;
				// Because BeginUpdate is active, this only sets the pending flag; EndUpdate in the
				// finally block performs the actual Update.
				_SetUpdate();
			}
			finally
			{
				this.EndUpdate();
				aSecMedium.Release();
			}
		}

		/// <summary>
		/// Export all keys in current security medium to file. 
		/// </summary>
		/// <param name="sFilename">Path and name of the keyfile </param>
		/// <param name="sPassword">Password to access key data</param>
		/// <returns>A value of the <see cref="EbicsSecurityMediumErrorCode" /> enumeration</returns>
		/// <permission cref="System.Security.PermissionSet">
		/// Requires permission for File.Create.
		/// </permission>
		public EbicsSecurityMediumErrorCode ExportKeys(string sFilename, string sPassword)
		{
			// Works only for Void or File media. Unlike the other operations it takes the password
			// as an argument and shows no dialog. It selects the medium with SecurityMediumID,
			// authenticates, creates the backup file with the same password and copies the private
			// keys. A failed Select or Authenticate returns that medium's LastError.
			if (sFilename == null || sPassword == null)
				throw new ArgumentNullException();

			if (sFilename == "")
				throw new ArgumentException();

			if (m_nSecurityMediumType != EbicsSecurityMediumType.Void && m_nSecurityMediumType != EbicsSecurityMediumType.File)
				throw new InvalidOperationException();

			// Create SecMedium
			IEbicsSecurityMedium aSecMedium = CreateSecurityMedium();
			if (aSecMedium == null)
				throw new EbicsException("Failed to create security medium.");


			// Created before the try block so that the finally block can always release it.
			EbicsSecurityMediumFileSMB aBackupSecMedium = new EbicsSecurityMediumFileSMB();
			try
			{
				// Authenticate original		
				if (!aSecMedium.Select(m_sSecurityMediumID))
					return aSecMedium.LastError;
				if (!aSecMedium.Authenticate(sPassword))
					return aSecMedium.LastError;

				// Create backup file			
				aBackupSecMedium.Create(sFilename, sPassword);

				// Copy keys 
				EbicsPrivKey.CopyPrivKeys(this, aSecMedium, aBackupSecMedium);
			}
			finally
			{
				if (aBackupSecMedium != null)
					aBackupSecMedium.Release();
				if (aSecMedium != null)
					aSecMedium.Release();
			}	
			return EbicsSecurityMediumErrorCode.Success;
		}

		#endregion

		#region Methods - XML

		/// <summary>
		/// Serialize the structure and values in <see cref="EbicsContact" />
		/// to Xml representation.
		/// </summary>
		/// <returns>An <seealso cref="XmlElement" /> with information from this instance.</returns>
		public override XmlElement BuildXml(XmlDocument xmlDocument, EbicsVersion nEbicsVersion)
		{
			if (xmlDocument == null)
				throw new ArgumentNullException();
	
			// ebicsContact
			//    Version
			//    ContactGuid
			//    ContactName
			//    HostID
			//    PartnerID
			//    UserID
			//    SystemID
			//    BankPubKeyInfos
			//    [AuthenticationPubKeyInfo]
			//    [EncryptionPubKeyInfo]
			//    SecurityMediumInfos
			//    [SecurityMedium]
			//    [SecurityMediumType]
			//    [SecurityMediumID]
			//    [SecurityMediumAssemblyName]
			//    [SecurityMediumClassName]
			//    UserKeyInfos
			//    AuthenticationVersion
			//    EncryptionVersion
			//    SignatureVersion
			//    UserPubKeyInfos
			//    [AuthenticationPubKeyInfo]
			//    [EncryptionPubKeyInfo]
			//    [SignaturePubKeyInfo]
			//    TransportInfos
			//    [HostURL]
			//    [HostTimeout]
			//    Parameters

			XmlElement xmlContact = xmlDocument.CreateElement("ebicsContact");
				
			// Version
			XmlElement xmlVersion = xmlDocument.CreateElement("Version");
			xmlVersion.InnerText = EbicsVersionConverter.ToString(m_nVersion); 
			xmlContact.AppendChild(xmlVersion);
										
			// ContactGuid
			XmlElement xmlContactGuid = xmlDocument.CreateElement("ContactGuid");
			xmlContactGuid.InnerText = m_tContactGuid.ToString(); 
			xmlContact.AppendChild(xmlContactGuid);
			
			// ContactName
			if (m_sContactName != null)
			{
				XmlElement xmlContactName = xmlDocument.CreateElement("ContactName");
				xmlContactName.InnerText = m_sContactName; 
				xmlContact.AppendChild(xmlContactName);
			}

			// HostID
			if (m_sHostID != null)
			{
				XmlElement xmlHostID = xmlDocument.CreateElement("HostID");
				xmlHostID.InnerText = m_sHostID; 
				xmlContact.AppendChild(xmlHostID);
			}

			// PartnerID
			if (m_sPartnerID != null)
			{
				XmlElement xmlPartnerID = xmlDocument.CreateElement("PartnerID");
				xmlPartnerID.InnerText = m_sPartnerID; 
				xmlContact.AppendChild(xmlPartnerID);
			}

			// UserID
			if (m_sUserID != null)
			{
				XmlElement xmlUserID = xmlDocument.CreateElement("UserID");
				xmlUserID.InnerText = m_sUserID; 
				xmlContact.AppendChild(xmlUserID);
			}

			// SystemID
			if (m_sSystemID != null)
			{
				XmlElement xmlSystemID = xmlDocument.CreateElement("SystemID");
				xmlSystemID.InnerText = m_sSystemID; 
				xmlContact.AppendChild(xmlSystemID);
			}

			// BankPubKeyInfos
			XmlElement xmlBankPubKeyInfos = xmlDocument.CreateElement("BankPubKeyInfos");
			xmlContact.AppendChild(xmlBankPubKeyInfos);
			if (m_aBankAuthenticationPubKey != null)
			{
				XmlElement xmlPubKeyInfo = m_aBankAuthenticationPubKey.BuildXml(xmlDocument, EbicsVersion.H003);
				xmlBankPubKeyInfos.AppendChild(xmlPubKeyInfo);
			}
			if (m_aBankEncryptionPubKey != null)
			{
				XmlElement xmlPubKeyInfo = m_aBankEncryptionPubKey.BuildXml(xmlDocument, EbicsVersion.H003);
				xmlBankPubKeyInfos.AppendChild(xmlPubKeyInfo);
			}

			// SecurityMediumInfos			
			XmlElement xmlSecurityMediumInfos = xmlDocument.CreateElement("SecurityMediumInfos");
			xmlContact.AppendChild(xmlSecurityMediumInfos);
			if (m_sSecurityMedium != null)
			{
				XmlElement xmlSecurityMedium = xmlDocument.CreateElement("SecurityMedium");
				xmlSecurityMedium.InnerText = m_sSecurityMedium; 
				xmlSecurityMediumInfos.AppendChild(xmlSecurityMedium);
			}
			// Omitted when Undefined, which matches ParseXml's default; otherwise written as the
			// enum's integer value.
			if (m_nSecurityMediumType != EbicsSecurityMediumType.Undefined)
			{
				XmlElement xmlSecurityMediumType = xmlDocument.CreateElement("SecurityMediumType");
				xmlSecurityMediumType.InnerText = XmlConvert.ToString((int)m_nSecurityMediumType); 
				xmlSecurityMediumInfos.AppendChild(xmlSecurityMediumType);
			}
			if (m_sSecurityMediumID != null)
			{
				XmlElement xmlSecurityMediumID = xmlDocument.CreateElement("SecurityMediumID");
				xmlSecurityMediumID.InnerText = m_sSecurityMediumID; 
				xmlSecurityMediumInfos.AppendChild(xmlSecurityMediumID);
			}
			if (m_sSecurityMediumAssemblyName != null)
			{
				XmlElement xmlSecurityMediumAssemblyName = xmlDocument.CreateElement("SecurityMediumAssemblyName");
				xmlSecurityMediumAssemblyName.InnerText = m_sSecurityMediumAssemblyName; 
				xmlSecurityMediumInfos.AppendChild(xmlSecurityMediumAssemblyName);
			}
			if (m_sSecurityMediumClassName != null)
			{
				XmlElement xmlSecurityMediumClassName = xmlDocument.CreateElement("SecurityMediumClassName");
				xmlSecurityMediumClassName.InnerText = m_sSecurityMediumClassName; 
				xmlSecurityMediumInfos.AppendChild(xmlSecurityMediumClassName);
			}			

			// UserKeyInfos
			XmlElement xmlUserKeyInfos = xmlDocument.CreateElement("UserKeyInfos");
			xmlContact.AppendChild(xmlUserKeyInfos);

			// The three versions are always written, even when still Undefined.
			XmlElement xmlAVersion = xmlDocument.CreateElement("AuthenticationVersion");
			xmlAVersion.InnerText = EbicsSecurity.CodeToString(m_nAuthenticationVersion); 
			xmlUserKeyInfos.AppendChild(xmlAVersion);

			XmlElement xmlEVersion = xmlDocument.CreateElement("EncryptionVersion");
			xmlEVersion.InnerText = EbicsSecurity.CodeToString(m_nEncryptionVersion); 
			xmlUserKeyInfos.AppendChild(xmlEVersion);

			XmlElement xmlSVersion = xmlDocument.CreateElement("SignatureVersion");
			xmlSVersion.InnerText = EbicsSecurity.CodeToString(m_nSignatureVersion); 
			xmlUserKeyInfos.AppendChild(xmlSVersion);
				
			// UserPubKeyInfos
			XmlElement xmlUserPubKeyInfos = xmlDocument.CreateElement("UserPubKeyInfos");
			xmlContact.AppendChild(xmlUserPubKeyInfos);
			if (m_aUserAuthenticationPubKey != null)
			{
				XmlElement xmlPubKeyInfo = m_aUserAuthenticationPubKey.BuildXml(xmlDocument, EbicsVersion.H003);
				xmlUserPubKeyInfos.AppendChild(xmlPubKeyInfo);
			}
			if (m_aUserEncryptionPubKey != null)
			{
				XmlElement xmlPubKeyInfo = m_aUserEncryptionPubKey.BuildXml(xmlDocument, EbicsVersion.H003);
				xmlUserPubKeyInfos.AppendChild(xmlPubKeyInfo);
			}
			if (m_aUserSignaturePubKey != null)
			{
				XmlElement xmlPubKeyInfo = m_aUserSignaturePubKey.BuildXml(xmlDocument, EbicsVersion.H003);
				xmlUserPubKeyInfos.AppendChild(xmlPubKeyInfo);
			}

			// TransportInfos
			XmlElement xmlTransportInfos = xmlDocument.CreateElement("TransportInfos");
			xmlContact.AppendChild(xmlTransportInfos);
			if (m_sHostURL != null)
			{
				XmlElement xmlHostURL = xmlDocument.CreateElement("HostURL");
				xmlHostURL.InnerText = m_sHostURL; 
				xmlTransportInfos.AppendChild(xmlHostURL);
			}
			// Omitted for 0 (the default) and thus read back by ParseXml as 0.
			if (m_nHostTimeout > 0)
			{
				XmlElement xmlHostTimeout = xmlDocument.CreateElement("HostTimeout");
				xmlHostTimeout.InnerText = XmlConvert.ToString(m_nHostTimeout); 
				xmlTransportInfos.AppendChild(xmlHostTimeout);
			}

			// Parameters
			XmlElement xmlParameters = xmlDocument.CreateElement("Parameters");
			xmlContact.AppendChild(xmlParameters);
			m_vParameters.AppendXml(xmlParameters, EbicsVersion.H003);

			return xmlContact;
		}

		/// <summary>
		/// Deserialize Xml data and fill structure and content of <see cref="EbicsContact" />.
		/// </summary>
		public override void ParseXml(XmlElement xmlElement, EbicsVersion nEbicsVersion)
		{
			if (xmlElement == null)
				throw new ArgumentNullException();

			if (xmlElement.LocalName != "ebicsContact")
				throw new ArgumentException();

			Guid tContactGuid = Guid.Empty;
			string sContactName = null;
			EbicsVersion nVersion = EbicsVersion.H002;
			string sHostID = null;
			string sPartnerID = null;
			string sUserID = null;
			string sSystemID = null;
			EbicsPubKeyInfo aBankAuthenticationPubKey = null;
			EbicsPubKeyInfo aBankEncryptionPubKey = null;
			string sSecurityMedium = "0000";
			EbicsSecurityMediumType nSecurityMediumType = EbicsSecurityMediumType.Undefined;
			string sSecurityMediumID = null;
			string sSecurityMediumAssemblyName = null;
			string sSecurityMediumClassName = null;
			EbicsSecurityCode nAuthenticationVersion = EbicsSecurityCode.X001;
			EbicsSecurityCode nEncryptionVersion = EbicsSecurityCode.E001;
			EbicsSecurityCode nSignatureVersion = EbicsSecurityCode.A004;
			EbicsPubKeyInfo aUserAuthenticationPubKey = null;
			EbicsPubKeyInfo aUserEncryptionPubKey = null;
			EbicsPubKeyInfo aUserSignaturePubKey = null;
			string sHostURL = null;
			int nHostTimeout = 0;

			// ContactGuid 
			XmlElement xmlContactGuid = xmlElement["ContactGuid"];
			if (xmlContactGuid == null)
				throw new EbicsException("ContactGuid not found!");
			// The Guid constructor throws FormatException for malformed text, which aborts parsing
			// before any field changes.
			tContactGuid = new Guid(xmlContactGuid.InnerText);
	
			// ContactName
			XmlElement xmlContactName = xmlElement["ContactName"];
			if (xmlContactName != null)
				sContactName = xmlContactName.InnerText;

			// Version
			XmlElement xmlVersion = xmlElement["Version"];
			if (xmlVersion != null)
				nVersion = EbicsVersionConverter.FromString(xmlVersion.InnerText);

			// HostID
			XmlElement xmlHostID = xmlElement["HostID"];
			if (xmlHostID != null)
				sHostID = xmlHostID.InnerText;

			// PartnerID
			XmlElement xmlPartnerID = xmlElement["PartnerID"];
			if (xmlPartnerID != null)
				sPartnerID = xmlPartnerID.InnerText;

			// UserID
			XmlElement xmlUserID = xmlElement["UserID"];
			if (xmlUserID != null)
				sUserID = xmlUserID.InnerText;
			
			// SystemID
			XmlElement xmlSystemID = xmlElement["SystemID"];
			if (xmlSystemID != null)
				sSystemID = xmlSystemID.InnerText;

			// BankPubKeyInfos
			XmlElement xmlBankPubKeyInfos = xmlElement["BankPubKeyInfos"];
			if (xmlBankPubKeyInfos != null)
			{
				// Looks for the child names AuthenticationPubKeyInfo and EncryptionPubKeyInfo, the
				// names listed in BuildXml's outline.
				XmlElement xmlPubKeyInfo = xmlBankPubKeyInfos["AuthenticationPubKeyInfo"];
				if (xmlPubKeyInfo != null)
				{
					aBankAuthenticationPubKey = new EbicsPubKeyInfo();
					aBankAuthenticationPubKey.ParseXml(xmlPubKeyInfo, EbicsVersion.H003);
				}
				xmlPubKeyInfo = xmlBankPubKeyInfos["EncryptionPubKeyInfo"];
				if (xmlPubKeyInfo != null)
				{
					aBankEncryptionPubKey = new EbicsPubKeyInfo();
					aBankEncryptionPubKey.ParseXml(xmlPubKeyInfo, EbicsVersion.H003);
				}
			}		

			// SecurityMediumInfos			
			XmlElement xmlSecurityMediumInfos = xmlElement["SecurityMediumInfos"];
			if (xmlSecurityMediumInfos != null)
			{
				XmlElement xmlSecurityMedium = xmlSecurityMediumInfos["SecurityMedium"];
				if (xmlSecurityMedium != null)
					sSecurityMedium = xmlSecurityMedium.InnerText;

				XmlElement xmlSecurityMediumType = xmlSecurityMediumInfos["SecurityMediumType"];
				if (xmlSecurityMediumType != null)
					nSecurityMediumType = (EbicsSecurityMediumType)XmlConvert.ToInt32(xmlSecurityMediumType.InnerText);

				XmlElement xmlSecurityMediumID = xmlSecurityMediumInfos["SecurityMediumID"];
				if (xmlSecurityMediumID != null)
					sSecurityMediumID = xmlSecurityMediumID.InnerText;

				XmlElement xmlSecurityMediumAssemblyName = xmlSecurityMediumInfos["SecurityMediumAssemblyName"];
				if (xmlSecurityMediumAssemblyName != null)
					sSecurityMediumAssemblyName = xmlSecurityMediumAssemblyName.InnerText;

				XmlElement xmlSecurityMediumClassName = xmlSecurityMediumInfos["SecurityMediumClassName"];
				if (xmlSecurityMediumClassName != null)
					sSecurityMediumClassName = xmlSecurityMediumClassName.InnerText;
			}

			// UserKeyInfos
			XmlElement xmlUserKeyInfos = xmlElement["UserKeyInfos"];
			if (xmlUserKeyInfos != null)
			{
				XmlElement xmlAVersion = xmlUserKeyInfos["AuthenticationVersion"];
				if (xmlAVersion != null)
					nAuthenticationVersion = EbicsSecurity.CodeFromString(xmlAVersion.InnerText);

				XmlElement xmlEVersion = xmlUserKeyInfos["EncryptionVersion"];
				if (xmlEVersion != null)
					nEncryptionVersion = EbicsSecurity.CodeFromString(xmlEVersion.InnerText);

				XmlElement xmlSVersion = xmlUserKeyInfos["SignatureVersion"];
				if (xmlSVersion != null)
					nSignatureVersion = EbicsSecurity.CodeFromString(xmlSVersion.InnerText);
			}

			// UserPubKeyInfos
			XmlElement xmlUserPubKeyInfos = xmlElement["UserPubKeyInfos"];
			if (xmlUserPubKeyInfos != null)
			{
				XmlElement xmlPubKeyInfo = xmlUserPubKeyInfos["AuthenticationPubKeyInfo"];
				if (xmlPubKeyInfo != null)
				{
					aUserAuthenticationPubKey = new EbicsPubKeyInfo();
					aUserAuthenticationPubKey.ParseXml(xmlPubKeyInfo, EbicsVersion.H003);
				}
				xmlPubKeyInfo = xmlUserPubKeyInfos["EncryptionPubKeyInfo"];
				if (xmlPubKeyInfo != null)
				{
					aUserEncryptionPubKey = new EbicsPubKeyInfo();
					aUserEncryptionPubKey.ParseXml(xmlPubKeyInfo, EbicsVersion.H003);
				}
				xmlPubKeyInfo = xmlUserPubKeyInfos["SignaturePubKeyInfo"];
				if (xmlPubKeyInfo != null)
				{
					aUserSignaturePubKey = new EbicsPubKeyInfo();
					aUserSignaturePubKey.ParseXml(xmlPubKeyInfo, EbicsVersion.H003);
				}
			}


			// TransportInfos
			XmlElement xmlTransportInfos = xmlElement["TransportInfos"];
			if (xmlTransportInfos != null)
			{
				XmlElement xmlHostURL = xmlTransportInfos["HostURL"];
				if (xmlHostURL != null)
					sHostURL = xmlHostURL.InnerText;

				XmlElement xmlHostTimeout = xmlTransportInfos["HostTimeout"];
				if (xmlHostTimeout != null)
					nHostTimeout = XmlConvert.ToInt32(xmlHostTimeout.InnerText);
			}
		
			// Parameters
			XmlElement xmlParameters = xmlElement["Parameters"];
			// Runs before the final field assignment, so parameters are already replaced if a
			// later step throws.
			if (xmlParameters != null)
				m_vParameters.ExtractXml(xmlParameters, EbicsVersion.H003);

			// Update all values
			m_tContactGuid = tContactGuid;
			m_sContactName = sContactName;
			m_nVersion = nVersion;
			m_sHostID = sHostID;
			m_sPartnerID = sPartnerID;
			m_sUserID = sUserID;
			m_sSystemID = sSystemID;
			m_aBankAuthenticationPubKey = aBankAuthenticationPubKey;
			m_aBankEncryptionPubKey = aBankEncryptionPubKey;
			m_sSecurityMedium = sSecurityMedium;
			m_nSecurityMediumType = nSecurityMediumType;
			m_sSecurityMediumID = sSecurityMediumID;
			m_sSecurityMediumAssemblyName = sSecurityMediumAssemblyName;
			m_sSecurityMediumClassName = sSecurityMediumClassName;
			m_nAuthenticationVersion = nAuthenticationVersion;
			m_nEncryptionVersion = nEncryptionVersion;
			m_nSignatureVersion = nSignatureVersion;
			m_aUserAuthenticationPubKey = aUserAuthenticationPubKey;
			m_aUserEncryptionPubKey = aUserEncryptionPubKey;
			m_aUserSignaturePubKey = aUserSignaturePubKey;
			m_sHostURL = sHostURL;
			m_nHostTimeout = nHostTimeout;
		}

		#endregion

		#region Methods

		/// <summary>
		/// Suspend updating the contact storage. Method <see cref="EndUpdate()" /> must be called to continue updates.
		/// </summary>
		public void BeginUpdate()
		{
			// Calls nest: every BeginUpdate needs a matching EndUpdate before any pending
			// notification is sent.
			m_nSuspendUpdateCount++;
		}

		/// <summary>
		/// Resume updating the contact storage. This call must match a previous <see cref="BeginUpdate()" />.
		/// </summary>
		public void EndUpdate()
		{
			// The folder is updated only when the count returns to zero, a change is pending and a
			// folder is attached. For example, Begin, Begin, change, End (count 1, nothing sent),
			// End (count 0, one Update).
			m_nSuspendUpdateCount--;
			if (m_aContactFolder != null)
			{
				if (m_fUpdate && m_nSuspendUpdateCount == 0)
				{
					m_aContactFolder.Update(this);
					m_fUpdate = false;
				}
			}
		}

		/// <summary>
		/// Retrieve a textual representation of the content of this instance.
		/// </summary>
		/// <returns>A <see cref="System.String" /> containing ContactName or ContactGuid.</returns>
		public override string ToString()
		{
			// Falls back to the Guid text while no name has been set.
			if (m_sContactName == null)
				return m_tContactGuid.ToString();
			else
				return m_sContactName;
		}

		#endregion

		#region Utilities

		private void Parameters_Changed(object sender, EventArgs e)
		{
			_SetUpdate();
		}

		/// <summary>
		/// With no folder attached, nothing is recorded, so changes made before a folder is
		/// assigned are not sent later. Otherwise Update runs at once, or is deferred to EndUpdate
		/// while BeginUpdate is active.
		/// </summary>
		private void _SetUpdate()
		{
			if (m_aContactFolder != null)
			{
				if (m_nSuspendUpdateCount == 0)
					m_aContactFolder.Update(this);
				else
					m_fUpdate = true;
			}
		}

		/// <summary>
		/// Loads the assembly from the given path, or uses the executing assembly when no name is
		/// given, then creates sClassName by full type name through its parameterless constructor.
		/// A null result throws EbicsException; the caller's cast to IEbicsSecurityMedium fails for
		/// a type of the wrong kind.
		/// </summary>
		private static object _Create(string sClassName, string sAssemblyName)
		{
			Assembly aAssembly;
			if (sAssemblyName != null)
				aAssembly = System.Reflection.Assembly.LoadFrom(sAssemblyName);
			else
				aAssembly = System.Reflection.Assembly.GetExecutingAssembly();
			object aTypeInstance = aAssembly.CreateInstance(sClassName);
			if (aTypeInstance == null)
				throw new EbicsException("Class " + sClassName + " not found!");
			return aTypeInstance;
		}

		#endregion
	}
}
