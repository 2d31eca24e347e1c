using System.Collections;

namespace Galvira.EBICS
{
	public interface IEbicsContactFolder : ICollection
	{
		void Add(EbicsContact aContact);

		/// <summary>
		/// Store the changed contact; EbicsContact calls this on every change.
		/// </summary>
		void Update(EbicsContact aContact);

		void Remove(EbicsContact aContact);

		EbicsContact Find(string sContactName);
	}
}
