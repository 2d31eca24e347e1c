using System;

namespace Galvira.EBICS
{
	public class EbicsTransaction
	{
		public EbicsTransaction(EbicsContact aContact, EbicsOrder aOrder, IEbicsSecurityMedium aSecurityMedium)
		{
		}

		public EbicsErrorClass Execute()
		{
			throw new NotImplementedException("Key management with the bank: INI, HIA, HPB");
		}
	}
}
