/*
 * Builds CryDigest objects on top of .NET HashAlgorithm classes. A private adapter forwards the
 * digest hooks to the chosen algorithm, and callers must check for null on an unknown algorithm.
 */
using System.Security.Cryptography;

namespace Galvira.Crypto
{
	public class CryDigestFactory
	{
		/// <summary>
		/// Create a digest of the given algorithm; null when the algorithm is unknown.
		/// </summary>
		public static CryDigest Create(CryDigestAlgorithm nAlgorithm)
		{
			switch (nAlgorithm) {
			case CryDigestAlgorithm.SHA256:
				return new _HashAlgorithmDigest(new SHA256Managed());
			case CryDigestAlgorithm.RIPEMD160:
				return new _HashAlgorithmDigest(new RIPEMD160Managed());
			default:
				return null;
			}
		}

		private class _HashAlgorithmDigest : CryDigest
		{
			private HashAlgorithm m_aHash;

			public _HashAlgorithmDigest(HashAlgorithm aHash)
			{
				m_aHash = aHash;
				// HashSize is in bits: SHA-256 gives 256 / 8 = 32 bytes, and RIPEMD-160 gives 160
				// / 8 = 20.
				SetSizes(aHash.HashSize / 8, 64);
			}

			public override void HashCore(byte[] vbBytes, int nOffset, int nLength)
			{
				// The whole range goes to the hash in one call instead of byte by byte. A null
				// output buffer means nothing is copied out.
				m_aHash.TransformBlock(vbBytes, nOffset, nLength, null, 0);
			}

			protected override void OnInitialize()
			{
				m_aHash.Initialize();
			}

			protected override void OnHashByte(byte b)
			{
				m_aHash.TransformBlock(new byte[] { b }, 0, 1, null, 0);
			}

			protected override byte[] OnHashFinal()
			{
				// An empty final block closes the hash, after which Hash holds the result.
				m_aHash.TransformFinalBlock(new byte[0], 0, 0);
				return m_aHash.Hash;
			}
		}
	}
}
