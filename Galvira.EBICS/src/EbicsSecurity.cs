/*
 * Gives the key length limits for one security code and converts codes to and from their enum
 * names.
 */
using System;

namespace Galvira.EBICS
{
	/// <summary>
	/// Key lengths of an EBICS security code.
	/// </summary>

	public class EbicsSecurity
	{
		private EbicsSecurityCode m_nCode;

		public EbicsSecurity(EbicsSecurityCode nCode)
		{
			m_nCode = nCode;
		}

		public int MinKeyLength {
			get {
				// Needs 1024 bits for A004, X001 and E001; every other code, Undefined too, needs
				// 1536.
				switch (m_nCode) {
				case EbicsSecurityCode.A004:
				case EbicsSecurityCode.X001:
				case EbicsSecurityCode.E001:
					return 1024;
				default:
					return 1536;
				}
			}
		}

		public int MaxKeyLength {
			get { return 4096; }
		}

		public int DefaultKeyLength {
			get { return 2048; }
		}

		public static string CodeToString(EbicsSecurityCode nCode)
		{
			return nCode.ToString();
		}

		public static EbicsSecurityCode CodeFromString(string sCode)
		{
			// Names match case-sensitively, so "a005" or a number string is rejected with
			// EbicsException, as is null.
			if (sCode == null || !Enum.IsDefined(typeof(EbicsSecurityCode), sCode))
				throw new EbicsException("Unknown security code " + sCode);
			return (EbicsSecurityCode) Enum.Parse(typeof(EbicsSecurityCode), sCode);
		}
	}
}
