namespace Galvira.EBICS
{
	/// <summary>
	/// Keys kept inside the contact itself, in its Parameters, so saving the contact saves them.
	/// Select and Create take no ID.
	/// </summary>
	public class EbicsSecurityMediumVoid : EbicsSecurityMediumFile
	{
		private const string PARAMETERNAME = "SecurityMediumVoid";

		private EbicsContact m_aContact;

		public EbicsSecurityMediumVoid(EbicsContact aContact)
		{
			m_aContact = aContact;
		}

		public string SecurityMedium {
			get { return "0400"; }
		}

		protected override string OnLoad()
		{
			return (string) m_aContact.Parameters[PARAMETERNAME];
		}

		protected override void OnSave(string sStore)
		{
			m_aContact.Parameters[PARAMETERNAME] = sStore;
		}
	}
}
