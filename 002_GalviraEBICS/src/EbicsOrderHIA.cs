using System;

namespace Galvira.EBICS
{
	public class EbicsOrderHIA : EbicsOrder
	{
		public EbicsOrderHIA(EbicsContact aContact, IEbicsSecurityMedium aSecurityMedium)
		{
			throw new NotImplementedException("Key management with the bank: INI, HIA, HPB");
		}
	}
}
