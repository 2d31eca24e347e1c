using System;
using Galvira.Crypto;

namespace Galvira.EBICS
{
	/// <summary>
	/// Implements a special message digest for EBICS: Forget about CR/LF/Ctrl-Z and LF stand-alone.
	/// </summary>

	internal class EbicsDigestFilter : CryDigest
	{
		private CryDigest m_aDigest;

		public EbicsDigestFilter(CryDigestAlgorithm nDigestAlgorithm)
		{
			m_aDigest = CryDigestFactory.Create(nDigestAlgorithm);
			if (m_aDigest == null) throw new ArgumentException();
			// Digest and block sizes are taken from the wrapped algorithm, so callers see the same
			// sizes as the real digest.
			SetSizes(m_aDigest.DigestSize, m_aDigest.BlockSize);
		}

		protected override void OnInitialize()
		{
			m_aDigest.Initialize();
		}

		/// <summary>
		/// LF, CR and Ctrl-Z bytes are dropped before hashing, so text that differs only in line
		/// endings or a trailing Ctrl-Z hashes the same.
		/// </summary>
		protected override void OnHashByte(byte b)
		{
			switch (b) {
			case 0x0A:		// LF
			case 0x0D:		// CR
			case 0x1A:		// Ctrl-Z
				break;
			default:
				m_aDigest.HashByte(b);
				break;
			}
		}

		protected override byte[] OnHashFinal()
		{
			return m_aDigest.HashFinal();
		}
	}
}
