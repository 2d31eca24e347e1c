/*
 * Exposes the default contact folder through EbicsContactFolder.Default.
 */
namespace Galvira.EBICS.Admin
{
	public class EbicsAdmin
	{
		public static EbicsContactFolder DefaultFolder {
			get { return EbicsContactFolder.Default; }
		}
	}
}
