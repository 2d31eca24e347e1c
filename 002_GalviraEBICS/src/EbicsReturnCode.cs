namespace Galvira.EBICS
{
	/// <summary>
	/// A return code of the bank, e.g. "091002 EBICS_INVALID_USER_OR_USER_STATE".
	/// </summary>

	public class EbicsReturnCode
	{
		private string m_sReturnCode;
		private string m_sReportText;

		public EbicsReturnCode(string sReturnCode, string sReportText)
		{
			m_sReturnCode = sReturnCode;
			m_sReportText = sReportText;
		}

		/// <summary>
		/// Six digits.
		/// </summary>
		public string ReturnCode {
			get { return m_sReturnCode; }
		}

		public string ReportText {
			get { return m_sReportText; }
		}

		/// <summary>
		/// The first two digits of the code.
		/// </summary>
		public EbicsErrorClass ErrorClass {
			get { return (EbicsErrorClass) int.Parse(m_sReturnCode.Substring(0, 2)); }
		}

		public override string ToString()
		{
			return (m_sReportText != null) ? m_sReturnCode + " " + m_sReportText : m_sReturnCode;
		}
	}
}
