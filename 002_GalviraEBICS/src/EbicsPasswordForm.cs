using System;
using System.Windows.Forms;

namespace Galvira.EBICS
{
	public class EbicsPasswordForm : Form
	{
		public string Authenticate(IWin32Window aOwner, EbicsContact aContact, IEbicsSecurityMedium aSecurityMedium)
		{
			throw new NotImplementedException("Password dialog");
		}
	}
}
