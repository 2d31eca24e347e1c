namespace Galvira.EBICS.Win32
{
	public class EbicsTransport
	{
	}
}
