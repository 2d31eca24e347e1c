/*
 * Compares two items case-insensitively by contact name, using ToString for any argument that is
 * not an EbicsContact, so contacts and plain strings can share one sorted list through the shared
 * Default instance.
 */
using System.Collections;

namespace Galvira.EBICS
{
	/// <summary>
	/// Comparer for sorting contact lists.
	/// </summary>

	public class EbicsContactNameComparer : IComparer
	{
		private static EbicsContactNameComparer g_aDefault = new EbicsContactNameComparer();

		public static EbicsContactNameComparer Default {
			get { return g_aDefault; }
		}

		public int Compare(object x, object y)
		{
			EbicsContact a = x as EbicsContact;
			EbicsContact b = y as EbicsContact;

			string s1 = (a != null) ? a.ContactName : x.ToString();
			string s2 = (b != null) ? b.ContactName : y.ToString();

			return string.Compare(s1, s2, true);
		}
	}
}
