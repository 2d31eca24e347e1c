using System;

namespace Galvira.EBICS
{
	public class EbicsOrderINI : EbicsOrder
	{
		public EbicsOrderINI(EbicsContact aContact, IEbicsSecurityMedium aSecurityMedium)
		{
			throw new NotImplementedException("Key management with the bank: INI, HIA, HPB");
		}
	}
}
