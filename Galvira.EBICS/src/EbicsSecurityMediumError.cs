/*
 * Builds the one-line error text that names a security medium and what went wrong with it.
 */
namespace Galvira.EBICS
{
	public class EbicsSecurityMediumError
	{
		/// <summary>
		/// One line naming the medium and the error, e.g. "Key file keys.dat: wrong password".
		/// </summary>
		public static string GetErrorText(EbicsSecurityMediumType nType, string sID, EbicsSecurityMediumErrorCode nCode)
		{
			string sMedium;
			switch (nType) {
			case EbicsSecurityMediumType.File:
				sMedium = "Key file ";
				break;
			case EbicsSecurityMediumType.SmartCard:
				sMedium = "Chip card ";
				break;
			case EbicsSecurityMediumType.Void:
				sMedium = "Key store of the contact ";
				break;
			// An unlisted type falls back to the generic "Security medium " prefix.
			default:
				sMedium = "Security medium ";
				break;
			}
			string sError;
			switch (nCode) {
			case EbicsSecurityMediumErrorCode.Success:
				sError = "no error";
				break;
			case EbicsSecurityMediumErrorCode.NotFound:
				sError = "not found";
				break;
			case EbicsSecurityMediumErrorCode.BadFormat:
				sError = "damaged or not a key store";
				break;
			// WrongPassword and any value not listed above both read "wrong password".
			default:
				sError = "wrong password";
				break;
			}
			// For example, SmartCard with ID "1" and NotFound gives "Chip card 1: not found".
			return sMedium + sID + ": " + sError;
		}
	}
}
