using System;
using System.Security.Cryptography;

namespace Galvira.EBICS
{
	public class EbicsPrivKey
	{
		public EbicsPrivKey(EbicsSecurityCode nCode, DateTime tTimeStamp, RSA aRSA)
		{
			throw new NotImplementedException("Keys and security media");
		}

		public DateTime TimeStamp {
			get { throw new NotImplementedException("Keys and security media"); }
		}

		public RSA RSA {
			get { throw new NotImplementedException("Keys and security media"); }
		}

		public int KeyLength {
			get { throw new NotImplementedException("Keys and security media"); }
		}

		public string UserID {
			get { throw new NotImplementedException("Keys and security media"); }
			set { throw new NotImplementedException("Keys and security media"); }
		}

		public string HostID {
			get { throw new NotImplementedException("Keys and security media"); }
			set { throw new NotImplementedException("Keys and security media"); }
		}

		public static EbicsPrivKey Generate(EbicsSecurityCode nCode, int nKeyLength)
		{
			throw new NotImplementedException("Keys and security media");
		}

		public EbicsPubKeyInfo GetPublicKeyInfo()
		{
			throw new NotImplementedException("Keys and security media");
		}

		public static void CopyPrivKeys(EbicsContact aContact, IEbicsSecurityMedium aSource, IEbicsSecurityMedium aDestination)
		{
			throw new NotImplementedException("Keys and security media");
		}
	}
}
