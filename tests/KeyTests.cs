/*
 * Exercises the security media that hold a contact's EBICS keys. It covers key files behind a
 * password, choosing the medium class from the contact's settings, void media whose keys travel
 * inside the saved contact, and order signatures checked independently with BouncyCastle. Every
 * private key is built from the shared TestUtil.RSA key, so the expected public key digests and
 * the verifying public key are known in advance. The last test runs the command line and checks
 * which medium error text reaches standard error.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Xunit;

namespace Galvira.EBICS.Tests
{
	public class KeyTests
	{
		/// <summary>
		/// xUnit builds a new instance for every test, so each test gets its own folder and key or
		/// contact files never collide.
		/// </summary>
		private string m_sDir = TestUtil.NewFolder();
		private string sOut, sErr;

		/// <summary>
		/// Switches the contact to a void medium, creates it with the password "secret" and stores
		/// one private key for each of the contact's signature, authentication and encryption
		/// versions, all made from the same RSA key. Callers use the returned medium directly
		/// without selecting or authenticating it.
		/// </summary>
		private EbicsSecurityMediumVoid _VoidWithKeys(EbicsContact aContact)
		{
			aContact.SecurityMediumType = EbicsSecurityMediumType.Void;
			EbicsSecurityMediumVoid aMedium = new EbicsSecurityMediumVoid(aContact);
			aMedium.Create(null, "secret");
			foreach (EbicsSecurityCode nCode in new EbicsSecurityCode[] { aContact.SignatureVersion, aContact.AuthenticationVersion, aContact.EncryptionVersion }) {
				aMedium.StorePrivKey(aContact, new EbicsPrivKey(nCode, DateTime.UtcNow, TestUtil.RSA));
			}
			return aMedium;
		}

		/// <summary>
		/// Compares digests as Base64 strings. It dereferences GetPubKey's result, so it cannot be
		/// used for a code the medium holds no key for.
		/// </summary>
		private static string _Digest(IEbicsSecurityMedium aMedium, EbicsContact aContact, EbicsSecurityCode nCode)
		{
			return Convert.ToBase64String(aMedium.GetPubKey(aContact, nCode).Digest);
		}

		[Fact]
		public void KeyFileKeepsKeysBehindPassword()
		{
			string sFile = Path.Combine(m_sDir, "keys.dat");
			EbicsContact aContact = TestUtil.NewContact(EbicsSecurityMediumType.File, sFile);
			EbicsSecurityMediumFile aMedium = new EbicsSecurityMediumFile();
			aMedium.Create(sFile, "secret");
			EbicsPrivKey aPrivKey = new EbicsPrivKey(EbicsSecurityCode.X002, DateTime.UtcNow, TestUtil.RSA);
			aMedium.StorePrivKey(aContact, aPrivKey);
			aMedium.Release();

			// The contact was made with the file type and this path, so the created medium must be
			// selected and authenticated before keys can be read. Only X002 was stored, hence no
			// E002 key.
			IEbicsSecurityMedium aOpened = aContact.CreateSecurityMedium();
			Assert.True(aOpened.Select(sFile));
			Assert.True(aOpened.Authenticate("secret"));
			Assert.Equal(Convert.ToBase64String(aPrivKey.GetPublicKeyInfo().Digest), _Digest(aOpened, aContact, EbicsSecurityCode.X002));
			Assert.Null(aOpened.GetPubKey(aContact, EbicsSecurityCode.E002));

			// A fresh medium is needed because the first is already authenticated. Failures show
			// as false plus a LastError code: a wrong password fails at Authenticate, while a
			// missing or damaged file already fails at Select.
			aOpened = new EbicsSecurityMediumFile();
			Assert.True(aOpened.Select(sFile));
			Assert.False(aOpened.Authenticate("wrong"));
			Assert.Equal(EbicsSecurityMediumErrorCode.WrongPassword, aOpened.LastError);
			Assert.Equal("Key file " + sFile + ": wrong password", EbicsSecurityMediumError.GetErrorText(EbicsSecurityMediumType.File, sFile, aOpened.LastError));
			Assert.False(aOpened.Select(sFile + ".missing"));
			Assert.Equal(EbicsSecurityMediumErrorCode.NotFound, aOpened.LastError);
			File.WriteAllText(sFile, "damaged");
			Assert.False(aOpened.Select(sFile));
			Assert.Equal(EbicsSecurityMediumErrorCode.BadFormat, aOpened.LastError);
		}

		[Fact]
		public void CreateSecurityMediumByType()
		{
			EbicsContact aContact = TestUtil.NewContact(EbicsSecurityMediumType.File, "keys.dat");
			Assert.IsType<EbicsSecurityMediumFile>(aContact.CreateSecurityMedium());
			aContact.SecurityMediumType = EbicsSecurityMediumType.SmartCard;
			// A smart card medium is only checked through its class 2 flag, not its concrete type.
			Assert.True(((IEbicsSecurityMediumClass2) aContact.CreateSecurityMedium()).IsClass2);
			aContact.SecurityMediumType = EbicsSecurityMediumType.Void;
			Assert.IsType<EbicsSecurityMediumVoid>(aContact.CreateSecurityMedium());
			// With the type undefined, the medium is created from SecurityMediumClassName instead.
			aContact.SecurityMediumType = EbicsSecurityMediumType.Undefined;
			aContact.SecurityMediumClassName = "Galvira.EBICS.EbicsSecurityMediumFileSMB";
			Assert.IsType<EbicsSecurityMediumFileSMB>(aContact.CreateSecurityMedium());
		}

		[Theory]
		[InlineData(EbicsSecurityCode.A004)]
		[InlineData(EbicsSecurityCode.A005)]
		[InlineData(EbicsSecurityCode.A006)]
		public void SignatureVerifies(EbicsSecurityCode nVersion)
		{
			EbicsContact aContact = TestUtil.NewContact(EbicsSecurityMediumType.Void, null);
			aContact.SignatureVersion = nVersion;
			EbicsOrder aOrder = new EbicsOrder();
			aOrder.OrderType = "CCT";
			aOrder.OrderAttribute = "OZHNN";
			// CR LF line ends and a trailing 0x1A byte make the expected signed bytes differ
			// between versions.
			aOrder.OrderData = new EbicsDataBuffer(Encoding.ASCII.GetBytes("Zeile 1\r\nZeile 2\r\n\x1A"));
			aContact.Sign(aOrder, _VoidWithKeys(aContact));

			EbicsOrderSignature aSignature = (EbicsOrderSignature) aOrder.OrderSignatures[0];
			Assert.Equal(nVersion + " PARTNER1 USER1", string.Join(" ", aSignature.Version, aSignature.PartnerID, aSignature.UserID));
			// A004 signs the text with CR, LF and 0x1A removed, while A005 and A006 sign it
			// unchanged. Flipping one bit of the first byte must then break verification.
			byte[] vbSigned = Encoding.ASCII.GetBytes((nVersion == EbicsSecurityCode.A004) ? "Zeile 1Zeile 2" : "Zeile 1\r\nZeile 2\r\n\x1A");
			Assert.True(_Verify(nVersion, vbSigned, aSignature.SignatureValue));
			vbSigned[0] ^= 1;
			Assert.False(_Verify(nVersion, vbSigned, aSignature.SignatureValue));
		}

		/// <summary>
		/// Rebuilds each scheme over a hash computed here, using the public half of TestUtil.RSA.
		/// A004 is ISO 9796-2 over RIPEMD-160 with implicit trailer. A005 is PKCS#1 v1.5, where
		/// NullDigest passes the SHA-256 hash through and the OID is added. A006 is a raw PSS
		/// signer fed the SHA-256 hash.
		/// </summary>
		private static bool _Verify(EbicsSecurityCode nVersion, byte[] vbData, byte[] vbSignature)
		{
			ISigner aSigner;
			byte[] vbHash;
			if (nVersion == EbicsSecurityCode.A004) {
				vbHash = new RIPEMD160Managed().ComputeHash(vbData);
				aSigner = new Iso9796d2Signer(new RsaEngine(), new RipeMD160Digest(), true);
			}
			else {
				vbHash = new SHA256Managed().ComputeHash(vbData);
				aSigner = (nVersion == EbicsSecurityCode.A006) ? (ISigner) PssSigner.CreateRawSigner(new RsaEngine(), new Sha256Digest()) : new RsaDigestSigner(new NullDigest(), NistObjectIdentifiers.IdSha256);
			}
			aSigner.Init(false, DotNetUtilities.GetRsaPublicKey(TestUtil.RSA.ExportParameters(false)));
			aSigner.BlockUpdate(vbHash, 0, vbHash.Length);
			return aSigner.VerifySignature(vbSignature);
		}

		[Fact]
		public void VoidKeysSurviveSaveAndExport()
		{
			EbicsContact aContact = TestUtil.NewContact(EbicsSecurityMediumType.Void, null);
			string sDigest = _Digest(_VoidWithKeys(aContact), aContact, EbicsSecurityCode.E002);
			MemoryStream aStream = new MemoryStream();
			// Void keys live in the contact itself, so the XML round trip must carry them. The
			// loaded medium is selected with null since it has no file path.
			aContact.Save(aStream, EbicsVersion.H003);
			EbicsContact aLoaded = new EbicsContact();
			aLoaded.Load(new MemoryStream(aStream.ToArray()), EbicsVersion.H003);
			IEbicsSecurityMedium aMedium = aLoaded.CreateSecurityMedium();
			Assert.True(aMedium.Select(null));
			Assert.True(aMedium.Authenticate("secret"));
			Assert.Equal(sDigest, _Digest(aMedium, aLoaded, EbicsSecurityCode.E002));

			string sBackup = Path.Combine(m_sDir, "backup.dat");
			// ExportKeys checks the password first and returns an error code instead of throwing.
			// The backup is an ordinary key file that holds private keys too.
			Assert.Equal(EbicsSecurityMediumErrorCode.WrongPassword, aLoaded.ExportKeys(sBackup, "wrong"));
			Assert.Equal(EbicsSecurityMediumErrorCode.Success, aLoaded.ExportKeys(sBackup, "secret"));
			EbicsSecurityMediumFile aBackup = new EbicsSecurityMediumFile();
			Assert.True(aBackup.Select(sBackup) && aBackup.Authenticate("secret"));
			Assert.Equal(sDigest, _Digest(aBackup, aLoaded, EbicsSecurityCode.E002));
			Assert.NotNull(aBackup.GetPrivKey(aLoaded, EbicsSecurityCode.A005));
		}

		[Fact]
		public void CmdReportsMediumErrors()
		{
			string sKeyFile = Path.Combine(m_sDir, "card.dat");
			string sContactFile = Path.Combine(m_sDir, "contact.xml");
			EbicsContact aContact = TestUtil.NewContact(EbicsSecurityMediumType.File, sKeyFile);
			aContact.Save(sContactFile, EbicsVersion.H003);
			string[] vsArgs = { "download", "-ordertype", "STA", "-orderdata", Path.Combine(m_sDir, "sta.txt"), "-contactfile", sContactFile, "-pin", "1234" };
			Assert.Equal(-1, TestUtil.RunCmd("", out sOut, out sErr, vsArgs));
			Assert.Contains("Sicherheitsmedium nicht gefunden: Key file " + sKeyFile + ": not found", sErr);

			new EbicsSecurityMediumFile().Create(sKeyFile, "4711");
			Assert.Equal(-1, TestUtil.RunCmd("", out sOut, out sErr, vsArgs));
			Assert.Contains("PIN-Fehler: Key file " + sKeyFile + ": wrong password", sErr);
			// Drops the last two arguments, -pin and its value. With a key file and empty standard
			// input, the command must refuse to ask for a PIN.
			Array.Resize(ref vsArgs, 7);
			Assert.Equal(-1, TestUtil.RunCmd("", out sOut, out sErr, vsArgs));
			Assert.Contains("Sichere PIN-Eingabe nicht möglich!", sErr);

			// As a smart card medium, the PIN comes from standard input after a prompt for the
			// card reader. 4711 is the key file's password, so no PIN error follows.
			aContact.SecurityMediumType = EbicsSecurityMediumType.SmartCard;
			aContact.Save(sContactFile, EbicsVersion.H003);
			TestUtil.RunCmd("4711\n", out sOut, out sErr, vsArgs);
			Assert.Contains("Bitte geben Sie jetzt die PIN am Chipkartenleser ein.", sErr);
			Assert.DoesNotContain("PIN-Fehler", sErr);
		}
	}
}
