/*
 * Lifecycle states of a security medium: released, selected, then authenticated.
 */
namespace Galvira.EBICS
{
	public enum EbicsSecurityMediumState
	{
		Released,
		Selected,
		Authenticated
	}
}
