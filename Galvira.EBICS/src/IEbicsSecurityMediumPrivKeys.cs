namespace Galvira.EBICS
{
	/// <summary>
	/// A medium that hands out and stores private keys; keys are found by the contact's UserID,
	/// HostID and the key version.
	/// </summary>
	public interface IEbicsSecurityMediumPrivKeys
	{
		EbicsPrivKey GetPrivKey(EbicsContact aContact, EbicsSecurityCode nCode);

		void StorePrivKey(EbicsContact aContact, EbicsPrivKey aPrivKey);
	}
}
