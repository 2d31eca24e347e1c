/*
 * A00x codes sign, X00x codes authenticate and E00x codes encrypt; Undefined is 0.
 */
namespace Galvira.EBICS
{
	public enum EbicsSecurityCode
	{
		Undefined,
		A004,
		A005,
		A006,
		X001,
		X002,
		E001,
		E002
	}
}
