/*
 * An abstract digest whose public calls forward to protected hooks. Call Initialize first, feed
 * bytes through HashByte or HashCore, then take the result from HashFinal. Subclasses report their
 * sizes through SetSizes.
 */
using System;

namespace Galvira.Crypto
{
	/// <summary>
	/// Base type for message digests that are fed byte by byte (see EbicsDigestFilter).
	/// </summary>

	public abstract class CryDigest
	{
		private int m_nDigestSize;
		private int m_nBlockSize;

		public int DigestSize {
			get { return m_nDigestSize; }
		}

		public int BlockSize {
			get { return m_nBlockSize; }
		}

		/// <summary>
		/// Both sizes stay 0 until a subclass calls this. DigestSize is in bytes.
		/// </summary>
		protected void SetSizes(int nDigestSize, int nBlockSize)
		{
			m_nDigestSize = nDigestSize;
			m_nBlockSize = nBlockSize;
		}

		public void Initialize()
		{
			OnInitialize();
		}

		public void HashByte(byte b)
		{
			OnHashByte(b);
		}

		/// <summary>
		/// By default, each byte of the range goes through OnHashByte. A subclass may override this
		/// to take the whole range in one call.
		/// </summary>
		public virtual void HashCore(byte[] vbBytes, int nOffset, int nLength)
		{
			for (int i = nOffset ; i < nOffset + nLength ; i++) {
				OnHashByte(vbBytes[i]);
			}
		}

		public byte[] HashFinal()
		{
			return OnHashFinal();
		}

		protected abstract void OnInitialize();

		protected abstract void OnHashByte(byte b);

		protected abstract byte[] OnHashFinal();
	}
}
