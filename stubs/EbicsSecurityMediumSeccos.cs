// Stand-in for a chip card in a class 2 card reader, a device that is not rebuilt here: the key
// file named by SecurityMediumID stands for the card, and AuthenticateSecure reads the PIN from
// standard input as the reader's keypad would take it.
using System;

namespace Galvira.EBICS
{
	public class EbicsSecurityMediumSeccos : EbicsSecurityMediumFile, IEbicsSecurityMediumClass2
	{
		public bool IsClass2 {
			get { return true; }
		}

		public bool AuthenticateSecure()
		{
			string sPin = Console.In.ReadLine();
			return Authenticate((sPin != null) ? sPin : "");
		}
	}
}
