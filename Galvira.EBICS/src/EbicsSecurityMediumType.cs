/*
 * Kinds of security medium, stored by number, with Undefined as zero.
 */
namespace Galvira.EBICS
{
	public enum EbicsSecurityMediumType
	{
		Undefined = 0,
		File = 1,
		SmartCard = 2,
		Void = 3
	}
}
