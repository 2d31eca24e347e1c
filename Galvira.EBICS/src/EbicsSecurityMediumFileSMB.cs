namespace Galvira.EBICS
{
	/// <summary>
	/// The backup key file that EbicsContact.ExportKeys writes; it opens as a File medium.
	/// </summary>
	public class EbicsSecurityMediumFileSMB : EbicsSecurityMediumFile
	{
	}
}
