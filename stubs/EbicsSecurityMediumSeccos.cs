using System;

namespace Galvira.EBICS
{
	public class EbicsSecurityMediumSeccos : EbicsSecurityMediumFile, IEbicsSecurityMediumClass2
	{
		public bool IsClass2 {
			get { throw new NotImplementedException("Keys and security media"); }
		}

		public bool AuthenticateSecure()
		{
			throw new NotImplementedException("Keys and security media");
		}
	}
}
