/*
 * A typed list of EbicsAccountInfo on CollectionBase; the indexer casts each stored item back.
 */
using System.Collections;

namespace Galvira.EBICS
{
	public class EbicsAccountInfos : CollectionBase
	{
		public EbicsAccountInfo this[int i] {
			get { return (EbicsAccountInfo) List[i]; }
		}

		public void Add(EbicsAccountInfo aAccountInfo)
		{
			List.Add(aAccountInfo);
		}
	}
}
