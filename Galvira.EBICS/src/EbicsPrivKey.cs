/*
 * Wraps a user's private RSA key with its security code and creation time. Generate makes new keys
 * with Bouncy Castle. Sign and Decrypt convert the .NET RSA key to Bouncy Castle parameters on
 * every call. CopyPrivKeys moves a contact's three keys between media.
 */
using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Security;

namespace Galvira.EBICS
{
	/// <summary>
	/// A private RSA key of the user with its EBICS version.
	/// </summary>

	public class EbicsPrivKey
	{
		private EbicsSecurityCode m_nVersion;
		private DateTime m_tTimeStamp;
		private RSA m_aRSA;
		private string m_sUserID;
		private string m_sHostID;

		/// <summary>
		/// A null RSA object throws ArgumentNullException. UserID and HostID stay null until set,
		/// as EbicsSecurityMediumFile.GetPrivKey does.
		/// </summary>
		public EbicsPrivKey(EbicsSecurityCode nCode, DateTime tTimeStamp, RSA aRSA)
		{
			if (aRSA == null) throw new ArgumentNullException();
			m_nVersion = nCode;
			m_tTimeStamp = tTimeStamp;
			m_aRSA = aRSA;
		}

		public EbicsSecurityCode Version {
			get { return m_nVersion; }
		}

		public DateTime TimeStamp {
			get { return m_tTimeStamp; }
		}

		public RSA RSA {
			get { return m_aRSA; }
		}

		public int KeyLength {
			get { return m_aRSA.KeySize; }
		}

		public string UserID {
			get { return m_sUserID; }
			set { m_sUserID = value; }
		}

		public string HostID {
			get { return m_sHostID; }
			set { m_sHostID = value; }
		}

		public static EbicsPrivKey Generate(EbicsSecurityCode nCode, int nKeyLength)
		{
			RsaKeyPairGenerator aGenerator = new RsaKeyPairGenerator();
			// Uses public exponent 65537, nKeyLength in bits (such as 2048), and certainty 100 for
			// the prime tests.
			aGenerator.Init(new RsaKeyGenerationParameters(Org.BouncyCastle.Math.BigInteger.ValueOf(65537), new SecureRandom(), nKeyLength, 100));
			RSA aRSA = RSA.Create();
			// The Bouncy Castle private key in CRT form becomes RSAParameters and is imported into
			// a .NET RSA object. The time stamp is the current UTC time.
			aRSA.ImportParameters(DotNetUtilities.ToRSAParameters((RsaPrivateCrtKeyParameters) aGenerator.GenerateKeyPair().Private));
			return new EbicsPrivKey(nCode, DateTime.UtcNow, aRSA);
		}

		public EbicsPubKeyInfo GetPublicKeyInfo()
		{
			return new EbicsPubKeyInfo(m_nVersion, m_aRSA.ExportParameters(false), m_tTimeStamp);
		}

		/// <summary>
		/// Sign a hash: A004 ISO 9796-2 with RIPEMD-160, A006 PSS with SHA-256, else (A005, X001,
		/// X002) PKCS#1 v1.5 with SHA-256.
		/// </summary>
		public byte[] Sign(byte[] vbHash)
		{
			ISigner aSigner;
			switch (m_nVersion) {
			case EbicsSecurityCode.A004:
				// This signer runs its input through its own RIPEMD-160 digest, so the hash passed
				// in is hashed once more before signing.
				aSigner = new Iso9796d2Signer(new RsaEngine(), new RipeMD160Digest(), true);
				break;
			case EbicsSecurityCode.A006:
				// A raw PSS signer signs vbHash as the finished SHA-256 hash instead of hashing it
				// again.
				aSigner = PssSigner.CreateRawSigner(new RsaEngine(), new Sha256Digest());
				break;
			default:
				// NullDigest passes vbHash through unchanged. The signer then wraps it in a
				// DigestInfo with the SHA-256 identifier before PKCS#1 v1.5 padding.
				aSigner = new RsaDigestSigner(new NullDigest(), NistObjectIdentifiers.IdSha256);
				break;
			}
			aSigner.Init(true, _GetPrivateKey());
			aSigner.BlockUpdate(vbHash, 0, vbHash.Length);
			return aSigner.GenerateSignature();
		}

		/// <summary>
		/// RSA PKCS#1 v1.5 decryption, e.g. of a transaction key.
		/// </summary>
		public byte[] Decrypt(byte[] vbData)
		{
			Pkcs1Encoding aCipher = new Pkcs1Encoding(new RsaEngine());
			aCipher.Init(false, _GetPrivateKey());
			return aCipher.ProcessBlock(vbData, 0, vbData.Length);
		}

		/// <summary>
		/// Copy the contact's signature, authentication and encryption keys from one medium to
		/// another.
		/// </summary>
		public static void CopyPrivKeys(EbicsContact aContact, IEbicsSecurityMedium aSource, IEbicsSecurityMedium aDestination)
		{
			// Keys absent from the source are skipped. Both media must implement
			// IEbicsSecurityMediumPrivKeys. With EbicsSecurityMediumFile, the destination must be
			// authenticated, since storing encrypts with its key.
			EbicsSecurityCode[] vnCodes = { aContact.SignatureVersion, aContact.AuthenticationVersion, aContact.EncryptionVersion };
			foreach (EbicsSecurityCode nCode in vnCodes) {
				EbicsPrivKey aPrivKey = ((IEbicsSecurityMediumPrivKeys) aSource).GetPrivKey(aContact, nCode);
				if (aPrivKey != null) ((IEbicsSecurityMediumPrivKeys) aDestination).StorePrivKey(aContact, aPrivKey);
			}
		}

		private AsymmetricKeyParameter _GetPrivateKey()
		{
			return DotNetUtilities.GetRsaKeyPair(m_aRSA.ExportParameters(true)).Private;
		}
	}
}
