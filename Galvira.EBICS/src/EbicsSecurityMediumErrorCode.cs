/*
 * The outcomes of medium calls, as kept in LastError; Success is 0.
 */
namespace Galvira.EBICS
{
	public enum EbicsSecurityMediumErrorCode
	{
		Success,
		NotFound,
		BadFormat,
		WrongPassword
	}
}
