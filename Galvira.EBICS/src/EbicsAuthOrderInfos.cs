/*
 * A typed list of EbicsAuthOrderInfo on CollectionBase; the indexer casts each stored item back.
 */
using System.Collections;

namespace Galvira.EBICS
{
	public class EbicsAuthOrderInfos : CollectionBase
	{
		public EbicsAuthOrderInfo this[int i] {
			get { return (EbicsAuthOrderInfo) List[i]; }
		}

		public void Add(EbicsAuthOrderInfo aAuthOrderInfo)
		{
			List.Add(aAuthOrderInfo);
		}
	}
}
