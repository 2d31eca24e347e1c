/*
 * EBICS schema versions, whose names also form the XML namespace.
 */
namespace Galvira.EBICS
{
	public enum EbicsVersion
	{
		H000,
		H002,
		H003
	}
}
