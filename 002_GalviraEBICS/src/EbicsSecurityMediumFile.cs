using System;

namespace Galvira.EBICS
{
	public class EbicsSecurityMediumFile : IEbicsSecurityMedium, IEbicsSecurityMediumPrivKeys
	{
		public EbicsSecurityMediumState State {
			get { throw new NotImplementedException("Keys and security media"); }
		}

		public EbicsSecurityMediumErrorCode LastError {
			get { throw new NotImplementedException("Keys and security media"); }
		}

		public void Create(string sPath, string sPassword)
		{
			throw new NotImplementedException("Keys and security media");
		}

		public bool Select(string sID)
		{
			throw new NotImplementedException("Keys and security media");
		}

		public bool Authenticate(string sPassword)
		{
			throw new NotImplementedException("Keys and security media");
		}

		public void Release()
		{
			throw new NotImplementedException("Keys and security media");
		}

		public EbicsPubKeyInfo GetPubKey(EbicsContact aContact, EbicsSecurityCode nCode)
		{
			throw new NotImplementedException("Keys and security media");
		}

		public EbicsPrivKey GetPrivKey(EbicsContact aContact, EbicsSecurityCode nCode)
		{
			throw new NotImplementedException("Keys and security media");
		}

		public void StorePrivKey(EbicsContact aContact, EbicsPrivKey aPrivKey)
		{
			throw new NotImplementedException("Keys and security media");
		}
	}
}
