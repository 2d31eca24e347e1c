/*
 * Keeps one license token in a static field, and each SetLicenseToken call replaces it.
 */
namespace Galvira.EBICS
{
	public class EbicsLicense
	{
		private static string g_sLicenseToken;

		public static void SetLicenseToken(string sLicenseToken)
		{
			g_sLicenseToken = sLicenseToken;
		}
	}
}
