namespace Galvira.EBICS
{
	/// <summary>
	/// A return code of the bank, e.g. "091002 EBICS_INVALID_USER_OR_USER_STATE".
	/// </summary>

	public class EbicsReturnCode
	{
		private string m_sReturnCode;
		private string m_sReportText;

		/// <summary>
		/// A null report text, as the bank sends none for a business code, takes the code's name.
		/// </summary>
		public EbicsReturnCode(string sReturnCode, string sReportText)
		{
			m_sReturnCode = sReturnCode;
			m_sReportText = (sReportText != null) ? sReportText : _GetName(sReturnCode);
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

		private static string _GetName(string sReturnCode)
		{
			switch (sReturnCode) {
			case "000000": return "EBICS_OK";
			case "090003": return "EBICS_AUTHORISATION_ORDER_TYPE_FAILED";
			case "090004": return "EBICS_INVALID_ORDER_DATA_FORMAT";
			case "090005": return "EBICS_NO_DOWNLOAD_DATA_AVAILABLE";
			case "090006": return "EBICS_UNSUPPORTED_REQUEST_FOR_ORDER_INSTANCE";
			case "091301": return "EBICS_SIGNATURE_VERIFICATION_FAILED";
			default: return null;
			}
		}

		public override string ToString()
		{
			return (m_sReportText != null) ? m_sReturnCode + " " + m_sReportText : m_sReturnCode;
		}
	}
}
