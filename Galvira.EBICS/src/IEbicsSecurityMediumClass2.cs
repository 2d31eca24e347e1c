namespace Galvira.EBICS
{
	/// <summary>
	/// A chip card in a class 2 reader, whose PIN is typed at the reader's keypad.
	/// </summary>
	public interface IEbicsSecurityMediumClass2
	{
		bool IsClass2 { get; }

		bool AuthenticateSecure();
	}
}
