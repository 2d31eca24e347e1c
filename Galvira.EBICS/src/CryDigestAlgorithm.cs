/*
 * The digest algorithms that CryDigestFactory.Create can build.
 */
namespace Galvira.Crypto
{
	public enum CryDigestAlgorithm
	{
		SHA256,
		RIPEMD160
	}
}
