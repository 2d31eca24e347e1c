using System;

namespace Galvira.EBICS
{
	public class EbicsSecurityMediumVoid : EbicsSecurityMediumFile
	{
		public EbicsSecurityMediumVoid(EbicsContact aContact)
		{
			throw new NotImplementedException("Keys and security media");
		}

		public string SecurityMedium {
			get { throw new NotImplementedException("Keys and security media"); }
		}
	}
}
