namespace Galvira.EBICS
{
	public class EbicsSecurityMediumFileSMB : EbicsSecurityMediumFile
	{
	}
}
