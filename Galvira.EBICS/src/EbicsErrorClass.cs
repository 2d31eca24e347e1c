namespace Galvira.EBICS
{
	/// <summary>
	/// The first two digits of an EBICS return code.
	/// </summary>
	public enum EbicsErrorClass
	{
		Undefined = -1,
		NoError = 0,
		Note = 1,
		Warning = 3,
		Error = 6,
		Fatal = 9
	}
}
