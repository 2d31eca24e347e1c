namespace Galvira.EBICS
{
	public class EbicsOrderHPB : EbicsOrder
	{
	}
}
