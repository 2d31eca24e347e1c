namespace Galvira.EBICS
{
	/// <summary>
	/// A store of the user's RSA keys: Select, then Authenticate with the password or PIN, then
	/// use the keys, then Release.
	/// </summary>
	public interface IEbicsSecurityMedium
	{
		EbicsSecurityMediumState State { get; }

		/// <summary>
		/// The error of the last Select or Authenticate that failed.
		/// </summary>
		EbicsSecurityMediumErrorCode LastError { get; }

		bool Select(string sID);

		bool Authenticate(string sPassword);

		void Release();

		/// <summary>
		/// The contact's public key of that version, or null when the medium has no such key.
		/// </summary>
		EbicsPubKeyInfo GetPubKey(EbicsContact aContact, EbicsSecurityCode nCode);
	}
}
